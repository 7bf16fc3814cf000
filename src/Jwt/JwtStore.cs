using Microsoft.VisualBasic;
using RelayClient.Jwt.Interfaces;
using RelayClient.Settings;
using RelayClient.Settings.Interfaces;
using System;

namespace RelayClient.Jwt;

/// <summary>
/// Holds the JWT in memory. SetToken changes only memory, and SaveToSettings must be called to
/// write it to disk.
/// </summary>
public class JwtStore : IJwtStore
{
    private readonly ISettingsService _settings;
    private AppSettings _appSettings;
    private string _currentToken;
    private readonly object _lock = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="JwtStore"/> class.
    /// </summary>
    /// <param name="settings">The settings service.</param>
    /// <exception cref="ArgumentNullException">Thrown if <paramref name="settings"/> is null.</exception>
    public JwtStore(ISettingsService settings)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    }

    /// <summary>
    /// Loads the app settings and initializes the token.
    /// </summary>
    /// <exception cref="InvalidOperationException">Thrown if the settings cannot be loaded.</exception>
    public void LoadFromSettings()
    {
        // Throws if the settings are null, before the lock is taken, so a failed load leaves the
        // old token in place.
        AppSettings settings = _settings.Load()
            ?? throw new InvalidOperationException("Settings cannot be null.");

        lock (_lock)
        {
            _appSettings = settings;
            _currentToken = settings.JWTToken;
        }
    }

    /// <summary>
    /// Gets the current JWT token.
    /// </summary>
    /// <returns>The JWT token.</returns>
    public string GetToken()
    {
        lock (_lock)
        {
            // Empty until LoadFromSettings has run.
            return _currentToken;
        }
    }

    /// <summary>
    /// Sets the JWT token to the specified value.
    /// </summary>
    /// <param name="token"></param>
    /// <exception cref="ArgumentException"></exception>
    public void SetToken(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
            throw new ArgumentException("Token cannot be null or empty.", nameof(token));

        lock (_lock)
        {
            _currentToken = token;
        }
    }

    /// <summary>
    /// Saves the app settings into the settings service.
    /// </summary>
    /// <exception cref="InvalidOperationException">Thrown if settings are not loaded.</exception>
    public void SaveToSettings()
    {
        lock (_lock)
        {
            // SaveToSettings is only valid after LoadFromSettings.
            if (_appSettings == null)
                throw new InvalidOperationException("Settings not loaded.");

            // A new object is built that copies only these four fields, so any other AppSettings
            // fields are not carried over and are saved with default values.
            var updatedSettings = new AppSettings
            {
                ServerUri = _appSettings.ServerUri,
                ClientID = _appSettings.ClientID,
                StructureId = _appSettings.StructureId,
                JWTToken = _currentToken
            };

            // Save runs while the lock is held, so token reads and writes wait until the save is
            // finished.
            _settings.Save(updatedSettings);
        }
    }
}
