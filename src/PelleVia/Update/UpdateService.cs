using System;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using RelayClient.Logger;
using RelayClient.Startup;
using RelayClient.Update;

namespace PelleVia.Update;

/// <summary>
/// Service responsable de vérifier la disponibilité d'une nouvelle version de l'application via un fichier JSON.
/// </summary>
public class UpdateService
{
    private string VersionUrl;

    private readonly Version _currentVersion;

    /// <summary>
    /// Initialise une nouvelle instance du service de mise à jour.
    /// Définit l'URL du fichier de version distant.
    /// </summary>
    public UpdateService()
    {
        // URL du version json
        VersionUrl = Program.linkVersion;

        // Récupère la version actuelle définie dans le .csproj
        _currentVersion = Assembly.GetExecutingAssembly().GetName().Version!;
    }

    /// <summary>
    /// Vérifie si une mise à jour est disponible en comparant la version distante avec la version locale.
    /// </summary>
    /// <returns>
    /// Un tuple contenant les informations de mise à jour et un booléen indiquant si une nouvelle version est disponible.
    /// </returns>
    public async Task<(UpdateInfo? Info, bool IsNewVersion)> CheckAsync()
    {
        try
        {
            using var http = new HttpClient();
            // A timeout throws, and the catch below turns it into (null, false).
            http.Timeout = TimeSpan.FromSeconds(8);

            var response = await http.GetAsync(VersionUrl);

            // Sécurité 1 : vérifier HTTP
            if (!response.IsSuccessStatusCode)
            {
                AppLogger.Default($"Update check failed HTTP {(int)response.StatusCode}");
                return (null, false);
            }

            // Sécurité 2 : Content-Type json obligatoire
            var media = response.Content.Headers.ContentType?.MediaType;
            // Any media type containing "json" passes, for example application/json or text/json.
            if (media == null || !media.Contains("json"))
            {
                AppLogger.Default($"Invalid content-type: " + media);
                AppLogger.Console($"content : {response.StatusCode} / {response.Content}");
                return (null, false);
            }

            // Lecture dans un byte[] (plus sûr que ReadAsStringAsync)
            var bytes = await response.Content.ReadAsByteArrayAsync();
            string raw = Encoding.UTF8.GetString(bytes);

            // Sécurité 3 : si output commence par "<" => HTML
            if (raw.StartsWith("<"))
            {
                AppLogger.Default("Server returned HTML instead of JSON");
                AppLogger.Console("JSON : " + raw);
                return (null, false);
            }

            // Default options match property names case-sensitively.
            var info = JsonSerializer.Deserialize<UpdateInfo>(raw);
            if (info == null || string.IsNullOrWhiteSpace(info.Version))
            {
                return (null, false);
            }

            // A malformed version such as "1.2-beta" or "2" throws and is reported as no update.
            var remoteVersion = Version.Parse(info.Version);
            AppLogger.Console($"Version actuelle : {_currentVersion}, version distante : {remoteVersion}");
            if (remoteVersion <= _currentVersion)
            {
                AppLogger.Console("Application a jour");
                // Info is still returned, so the caller can build the installer path and delete
                // leftovers.
                return (info, false);
            }

            return (info, true);
        }
        catch (Exception ex)
        {
            AppLogger.Default("Erreur lors de l'update : " + ex.Message);
            return (null, false);
        }
    }
}
