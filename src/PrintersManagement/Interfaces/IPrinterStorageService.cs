using System.Collections.Generic;

namespace RelayClient.PrintersManagement.Interfaces
{
    /// <summary>
    /// Stored printer list (printers.json) and the default printer chosen by the user.
    /// </summary>
    public interface IPrinterStorageService
    {
        List<PrinterInfo>? LoadStoredPrinters();

        PrinterInfo? getDefautPrinter();

        bool setDefautPrinter(PrinterInfo printer);

        void UpdatePrinterNameAndStatus();

        void CheckAndUpdateStoragePrinters();
    }
}
