/*
 * Carries out one business payload from the server. A printer payload becomes text, is optionally
 * confirmed by the user in a window opened on the UI thread, and is printed on the stored default
 * printer. Every other device type is treated as a TCP endpoint whose address is parsed from the
 * device id; the bytes are sent to it together with the payload's session id. The settings are
 * loaded again for each print, so a change to the confirmation option applies from the next job
 * on.
 */
using Avalonia.Threading;
using RelayClient.Connection.Helper;
using RelayClient.Connection.Interfaces;
using RelayClient.Logger;
using RelayClient.Models;
using RelayClient.PrintersManagement.Interfaces;
using RelayClient.Receiving.Interfaces;
using RelayClient.Settings.Interfaces;
using RelayClient.Windows;
using System.Drawing;
using System.Drawing.Printing;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace RelayClient.Receiving
{
    /// <summary>
    /// Carries out a business payload: a print job for the default printer, or bytes for a TCP
    /// device whose reply goes back to the server through the session correlator.
    /// </summary>
    public class DataService : IDataService
    {
        private const string PrinterDeviceType = "printer";
        private readonly ITcpManager _tcpManager;
        private readonly ISettingsService _settings;
        private readonly IPrinterStorageService _printerStorage;

        public DataService(ITcpManager tcpManager, ISettingsService settings, IPrinterStorageService printerStorage)
        {
            _tcpManager = tcpManager;
            _settings = settings;
            _printerStorage = printerStorage;
        }

        public async Task ProcessAsync(DataStreamMessage rawPayload, CancellationToken cancellationToken)
        {
            if (rawPayload.DeviceType == PrinterDeviceType)
            {
                // Text wins over bytes here: Message is printed as it is; otherwise Data is
                // decoded as UTF-8, and with neither set an empty string is printed.
                await PrintAsync(rawPayload.Message ?? Encoding.UTF8.GetString(rawPayload.Data ?? []));
                return;
            }

            // For devices the preference is reversed: Data is sent unchanged, and Message is
            // encoded as UTF-8 only when Data is null, with an empty array when both are null.
            var bytes = rawPayload.Data ?? Encoding.UTF8.GetBytes(rawPayload.Message ?? "");
            var (ip, port) = TcpHelper.ParseDeviceId(rawPayload.DeviceId);

            await _tcpManager.ConnectAsync(ip, port, cancellationToken);
            await _tcpManager.SendAsync(ip, port, bytes, rawPayload.Session_Id, cancellationToken);
        }

        /// <summary>
        /// Asks for confirmation when the settings want it, then prints the text on the default
        /// printer.
        /// </summary>
        private async Task PrintAsync(string text)
        {
            if (_settings.Load().ShowPrinterSelectionDialog)
            {
                // The window is created and shown on the UI thread, and the outer await then waits
                // until the window's ResultTask gives the user's answer.
                bool confirmed = await Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    var win = new PrintConfirmationWindow(_printerStorage);
                    win.Show();
                    return await win.ResultTask;
                });

                if (!confirmed)
                {
                    AppLogger.Technical("Impression annulée par l'utilisateur");
                    return;
                }
            }

            var printer = _printerStorage.getDefautPrinter();
            if (printer?.Name == null)
            {
                AppLogger.Default("Aucune imprimante par défaut, impression abandonnée");
                return;
            }

            // The font and the document are disposed when the method returns, after the
            // synchronous Print call has finished.
            using var font = new Font("Arial", 10);
            using var document = new PrintDocument();
            document.PrinterSettings.PrinterName = printer.Name;
            document.PrintPage += (_, e) => e.Graphics!.DrawString(text, font, Brushes.Black, e.MarginBounds);
            document.Print();

            AppLogger.Technical($"Impression envoyée à {printer.Name}");
        }
    }
}
