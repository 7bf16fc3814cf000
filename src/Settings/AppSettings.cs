/*
 * Holds the settings stored as JSON. A new file or a missing property gives empty server and
 * identity strings, logging off and the print confirmation dialog shown.
 */
using RelayClient.Startup;

namespace RelayClient.Settings
{
    /// <summary>
    /// Content of settings.json.
    /// </summary>
    public class AppSettings
    {
        public string ServerUri { get; set; } = "";

        public string ClientID { get; set; } = "";

        public string StructureId { get; set; } = "";

        public string JWTToken { get; set; } = "";

        public LogMode LogMode { get; set; } = LogMode.Off;

        public bool ShowPrinterSelectionDialog { get; set; } = true;
    }
}
