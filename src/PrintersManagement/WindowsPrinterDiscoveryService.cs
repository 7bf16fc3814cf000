/*
 * Lists installed printers through System.Drawing.Printing. A printer is marked as default when
 * its name matches the name held by the default printer settings. Status is always "Unknown",
 * because no printer state is queried.
 */
using RelayClient.Logger;
using RelayClient.PrintersManagement.Interfaces;
using System.Collections.Generic;
using System.Drawing.Printing;

namespace RelayClient.PrintersManagement
{
    public class WindowsPrinterDiscoveryService : IPrinterDiscoveryService
    {
        public IReadOnlyList<PrinterInfo> GetInstalledPrinters()
        {
            var list = new List<PrinterInfo>();
            var settings = new PrinterSettings();
            // A new PrinterSettings starts on the system default printer, so its name identifies
            // the default; the match below is exact and case-sensitive.
            string defaultName = settings.PrinterName!;

            foreach (string name in PrinterSettings.InstalledPrinters)
            {
                list.Add(new PrinterInfo
                {
                    Name = name,
                    IsDefault = name == defaultName,
                    Status = "Unknown"
                });
            }
            return list;
        }
    }
}
