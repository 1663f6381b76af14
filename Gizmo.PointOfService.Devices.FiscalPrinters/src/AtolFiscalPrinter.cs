using System;
using Atol.Drivers10.Fptr;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using Gizmo.PointOfService.Enums.FiscalPrinters;

namespace Gizmo.PointOfService.Devices.FiscalPrinters
{
    public class AtolFiscalPrinter : OFDFiscalPrinter
    {
        /// <summary>
        /// Binds this printer to the Atol10 model and Russian-language error messages; all printing
        /// and fiscal logic comes from OFDFiscalPrinter.
        /// </summary>
        public AtolFiscalPrinter(IServiceProvider serviceProvider, ILogger<AtolFiscalPrinter> logger)
            : base(OFDFiscalPrinters.Atol10, FiscalPrinterExceptionLangs.Ru, logger, serviceProvider)
        {

        }
    }
}
