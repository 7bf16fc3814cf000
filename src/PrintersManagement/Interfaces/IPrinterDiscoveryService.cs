using System.Collections.Generic;

namespace RelayClient.PrintersManagement.Interfaces
{
    /// <summary>
    /// Lists the printers installed on the system.
    /// </summary>
    public interface IPrinterDiscoveryService
    {
        IReadOnlyList<PrinterInfo> GetInstalledPrinters();
    }
}
