/*
 * Binds the generic OFD printer to the Shtrih driver and Russian error messages, taking the
 * service provider and a typed logger from the caller.
 */
using System;
using Gizmo.PointOfService.Enums.FiscalPrinters;
using Microsoft.Extensions.Logging;

namespace Gizmo.PointOfService.Devices.FiscalPrinters
{
    /// <summary>
    /// Реализация фискального регистратора Штрих
    /// </summary>
    public class ShtrihFiscalPrinter : OFDFiscalPrinter
    {
        public ShtrihFiscalPrinter(IServiceProvider serviceProvider, ILogger<ShtrihFiscalPrinter> logger)
            : base(OFDFiscalPrinters.Shtrih, Enums.FiscalPrinters.FiscalPrinterExceptionLangs.Russian, logger, serviceProvider)
        {
        }
    }
}
