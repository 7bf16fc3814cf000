using System.Text.Json;

namespace RelayClient.Settings.Interfaces
{
    /// <summary>
    /// Initialize is meant to run before Load or Save.
    /// </summary>
    public interface ISettingsService
    {
        /// <summary>
        /// Initialiseert de settings.
        /// </summary>
        void Initialize();

        /// <summary>
        /// Laadt het AppSettings-object.
        /// </summary>
        AppSettings Load();

        /// <summary>
        /// Slaat het gewijzigde AppSettings-object op.
        /// </summary>
        void Save(AppSettings settings);
    }
}
