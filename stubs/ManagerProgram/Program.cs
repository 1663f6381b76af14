// Stand-in for the manager program: logs an operator in and runs one manager operation given on the command line.
namespace ManagerProgram
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Gizmo.DAL.Entities;
    using IntegrationLib;
    using SharedLib.Commands;

    public static class Program
    {
        /// <summary>
        /// Arguments: server port username password [operation [integer arguments...]], e.g. 127.0.0.1 44967 admin admin HostGet;
        /// ChargeProductOrderInvoice takes userId paymentMethodId productId (see Sell).
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.WriteLine("Usage: ManagerProgram <server> <port> <username> <password> [operation [int arguments...]]");
                return 2;
            }

            using var client = ManagerClient.Connect(args[0], int.Parse(args[1]));
            Console.WriteLine($"Login: {(client.Login(args[2], args[3]) as AuthResult)?.Result}");
            if (args.Length > 4)
            {
                var operation = Enum.Parse<ManagerToServiceOpType>(args[4]);
                if (operation == ManagerToServiceOpType.ChargeProductOrderInvoice)
                    return Sell(client, args.Skip(5).Select(int.Parse).ToArray());
                var result = client.Request(operation, args.Skip(5).Select(arg => (object)int.Parse(arg)).ToArray());
                Console.WriteLine($"{operation}: {string.Join(", ", result.Select(item => item is byte[] bytes ? $"{bytes.Length} bytes" : item))}");
            }
            return 0;
        }

        /// <summary>
        /// ChargeProductOrderInvoice userId paymentMethodId productId: sells one of the product (a bundle with a line
        /// for each bundled product) at its price to the member, paid in full with the payment method.
        /// </summary>
        private static int Sell(ManagerClient client, int[] numbers)
        {
            var products = TransformLib.Transformation.ProtoDeSerialize<List<ProductBase>>((byte[])client.Request(ManagerToServiceOpType.ProductGet)[0]);
            var product = products.Single(item => item.Id == numbers[2]);
            var line = new ProductOLProduct { ProductId = product.Id, ProductName = product.Name, UserId = numbers[0], Quantity = 1, UnitPrice = product.Price, UnitListPrice = product.Price, SubTotal = product.Price, PreTaxTotal = product.Price, Total = product.Price };
            var order = new ProductOrder { UserId = numbers[0], SubTotal = product.Price, Total = product.Price, OrderLines = { line } };
            foreach (var bundled in (product as ProductBundle)?.BundledProducts ?? new List<BundleProduct>())
                order.OrderLines.Add(new ProductOLProduct { ProductId = bundled.ProductId, ProductName = products.Single(item => item.Id == bundled.ProductId).Name, UserId = numbers[0], Quantity = bundled.Quantity, BundleLine = line });
            var payments = new List<Payment> { new Payment { UserId = numbers[0], PaymentMethodId = numbers[1], Amount = product.Price, AmountReceived = product.Price } };
            var invoice = (Invoice)client.Request(ManagerToServiceOpType.ChargeProductOrderInvoice, order, payments, false)[0];
            Console.WriteLine($"ChargeProductOrderInvoice: invoice {invoice.Id}, total {invoice.Total}, {invoice.Status}, lines: {string.Join("; ", invoice.InvoiceLines.OfType<InvoiceLineProduct>().Select(item => $"{item.Id} product {item.ProductId} x{item.Quantity} {item.Total}" + (item.BundleLineId == null ? "" : $" in {item.BundleLineId}")))}");
            return 0;
        }
    }
}
