using RelayClient.Update;
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using Avalonia.Controls;
using RelayClient.Logger;
using RelayClient.Startup;

namespace PelleVia.Update;

/// <summary>
/// Service en arrière-plan qui vérifie périodiquement les mises à jour,
/// propose de télécharger et installer si nécessaire.
/// </summary>
public class UpdateBackgroundService
{
    private readonly Func<string, bool, Task<bool>> _showDialog;
    private readonly UpdateService _updateService = new();
    private DateTime _lastRefusal = DateTime.MinValue;

    /// <summary>
    /// Initialise une nouvelle instance du service de mise à jour.
    /// </summary>
    /// <param name="showDialog">Fonction asynchrone affichant un dialog avec message et paramètre de dialog.</param>
    public UpdateBackgroundService(Func<string, bool, Task<bool>> showDialog)
    {
        _showDialog = showDialog;
    }

    /// <summary>
    /// Démarre la boucle de vérification périodique et gère le processus complet.
    /// </summary>
    /// <param name="token">Token d’annulation pour arrêter le service proprement.</param>
    public async Task StartAsync(CancellationToken token)
    {
        // The first check runs at once; waiting for the first delay would postpone it by a full
        // interval.
        await CheckAndHandleAsync();

        while (!token.IsCancellationRequested)
        {
            // The interval is in minutes. Cancelling while waiting throws
            // OperationCanceledException, so StartAsync ends by throwing rather than by leaving
            // the loop.
            await Task.Delay(TimeSpan.FromMinutes(Program.timelapseUpdate), token);
            await CheckAndHandleAsync();
        }
    }

    /// <summary>
    /// Vérifie la version distante et propose ou force la mise à jour en fonction des paramètres.
    /// </summary>
    private async Task CheckAndHandleAsync()
    {
        var (info, isNew) = await _updateService.CheckAsync();

        if (info == null)
            return;

        // 🔹 Étape 0 : supprimer l’installeur si refus avant le téléchargement
        string exeName = Assembly.GetExecutingAssembly().GetName().Name!;
        // This path must match the one built in DownloadAndInstall, so that an installer left
        // after a refusal is found and deleted here.
        string tempPath = Path.Combine(Path.GetTempPath(), $"Setup_{exeName}_{info.Version}.exe");

        // The cleanup runs on every check that returns info, even when no update is offered, so an
        // installer from an earlier refusal never outlives the next check.
        try
        {
            AppLogger.Console($"Vérification de la présence d'un fichier temporaire : {tempPath}");
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
                AppLogger.Console($"Fichier temporaire supprimé : {tempPath}");
            }
        }
        catch (Exception ex)
        {
            AppLogger.Error(ex, "Erreur suppression fichier après refus install");
        }

        // isNew is false when the remote version is not above the local one.
        if (!isNew)
            return;

        string msg = $"Nouvelle version disponible : {info.Version}\n\n{info.ReleaseNotes}\n\n" +
                     (info.Force ? "Cette mise à jour est obligatoire." : "") +
                     "Voulez-vous l’installer maintenant ?\n";

        AppLogger.Console($"Update a valider (MessageBox) : {info.Version} (force={info.Force})");
        bool accepted = await _showDialog(msg, true); // boolean is need for download window not visible

        if (!accepted)  // 🔹 utilisateur NE VEUT PAS mettre à jour
        {
            AppLogger.Console($"Mise à jour refusée par l'utilisateur (force={info.Force})");

            // Only a forced update asks a second time. A refused optional update waits for the
            // next check.
            if (info.Force == true)
            {
                if (await HandleForcedUpdateLoop(info))
                {
                    AppLogger.Console($"Lancement du download forcé");
                    await DownloadAndInstall(info);
                }
                else
                {
                    AppLogger.Console($"Mise à jour obligatoire refusée, fermeture de l'application.");
                }
            }

            return;
        }

        AppLogger.Console($"Lancement du download");
        await DownloadAndInstall(info);
    }

    /// <summary>
    /// Demande la confirmation de l'utilisateur pour refuser la mise à jour obligatoire.
    /// </summary>
    /// <param name="info">Informations de mise à jour.</param>
    /// <returns>Vrai si l’utilisateur revient sur son refus et que la mise à jour doit se poursuivre.</returns>
    private async Task<bool> HandleForcedUpdateLoop(UpdateInfo info)
    {
        bool cancelRefusal = await _showDialog("Cette mise à jour est obligatoire.\nVotre application peut ne pas fonctionner correctement sans elle.\n\n Etes vous sur de vouloir arréter la mise à jour ?", true);

        // The dialog asks whether to confirm the refusal, so "yes" means stop and the result is
        // inverted.
        return !cancelRefusal;
    }


    /// <summary>
    /// Télécharge le fichier d’installation et lance l’installeur.
    /// </summary>
    /// <param name="info">Informations de mise à jour.</param>
    private async Task DownloadAndInstall(UpdateInfo info)
    {
        // Path temporaire pour stocker le fichier téléchargé.
        string exeName = Assembly.GetExecutingAssembly().GetName().Name!;
        string tempPath = Path.Combine(Path.GetTempPath(), $"Setup_{exeName}_{info.Version}.exe");

        // Jeton pour pouvoir annuler le téléchargement depuis la fenêtre de progression.
        var cts = new CancellationTokenSource();

        // Création de la fenêtre de téléchargement avec la version cible.
        var downloadWindow = new RelayClient.Windows.DownloadWindow(info.Version)
        {
            CanResize = false
        };

        // Affiche la fenêtre de téléchargement.
        downloadWindow.Show();
        // Cancelling from the window cancels cts, and the pending read or write then throws into
        // the OperationCanceledException handler below.
        downloadWindow.OnCancel = () => cts.Cancel();

        try
        {
            using var http = new HttpClient();
            // ResponseHeadersRead streams the body instead of buffering it, so progress is
            // reported and cancellation takes effect during the download.
            using var response = await http.GetAsync(info.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cts.Token);
            response.EnsureSuccessStatusCode();

            // Récupère la taille totale pour calculer la progression.
            long totalBytes = response.Content.Headers.ContentLength ?? -1;
            using var stream = await response.Content.ReadAsStreamAsync(cts.Token);
            using var file = File.Create(tempPath);

            var buffer = new byte[8192];
            long totalRead = 0;

            int read;
            while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, cts.Token)) > 0)
            {
                await file.WriteAsync(buffer, 0, read, cts.Token);
                totalRead += read;

                if (totalBytes > 0)
                {
                    // For example, 4,096,000 bytes read of 8,192,000 gives 50.
                    double progress = (double)totalRead / totalBytes * 100;
                    downloadWindow.SetProgress(progress);
                }
            }

            // Ferme le flux de telechargent
            await file.DisposeAsync();
            // The write handle must be closed here, before hashing and launching the file, or it
            // stays open until the method ends.
            await stream.DisposeAsync();

            // Fermer la fenêtre de progression avant affichage d’un message
            downloadWindow.Close();

            // Vérifie les informations de mise à jour pour obtenir un éventuel hash SHA256 ;
            // si cette vérification échoue, celles de la première restent.
            var (updatedInfo, _) = await _updateService.CheckAsync();
            // A failed second check returns null, and the first info is kept.
            info = updatedInfo ?? info;

            if (!string.IsNullOrEmpty(info.Sha256))
            {
                AppLogger.Console("Vérification de l'intégrité du fichier...");

                var localHash = await CalculateFileHash(tempPath);

                // The local hash is lowercase, so the comparison ignores case to accept an
                // uppercase expected hash.
                if (!string.Equals(localHash, info.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    AppLogger.Error("Erreur d'intégrité : Hash attendu " + info.Sha256 + ", reçu " + localHash);

                    if (File.Exists(tempPath)) File.Delete(tempPath);

                    await _showDialog(
                        "Le fichier téléchargé est corrompu ou invalide. Abandon de l'installation.",
                        false);

                    return; // On s’arrête là
                }

                AppLogger.Console("Vérification SHA256 réussie.");
            }
            else
            {
                AppLogger.Console("Aucun hash SHA256 fourni, saut de la vérification d'intégrité.");
                // With no hash, the installer is never launched. The file stays in the temp folder
                // until the next check deletes it.
                return;
            }


            bool runNow = await _showDialog($"Téléchargement terminé. Installer maintenant ?", true);

            // A forced update declined here gets the same second confirmation as before the
            // download.
            if (!runNow && info.Force == true)
            {
                if (await HandleForcedUpdateLoop(info))
                    AppLogger.Console($"Lancement de l'installation forcée");
                else
                {
                    AppLogger.Console($"Mise à jour obligatoire refusée, fermeture de l'application.");

                    // 🔹 Supprimer l’installeur si refus sur update force
                    try
                    {
                        if (File.Exists(tempPath))
                        {
                            File.Delete(tempPath);
                            return;
                        }
                        return;
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Error(ex, "Erreur suppression fichier après refus install");
                        return;
                    }
                }
            }
            else if (!runNow)
            {
                // 🔹 Refus d'une mise à jour non obligatoire : l'installeur est supprimé à la prochaine vérification
                return;
            }

            // On lance l'installeur
            Process.Start(new ProcessStartInfo
            {
                FileName = tempPath,
                Arguments = "/silent /norestart",
                UseShellExecute = true,
                Verb = "runas" // 🔥 Lancer en admin
            });

            // The process ends right after starting the installer, without waiting for it.
            Environment.Exit(0); // termine proprement l’app
        }
        catch (OperationCanceledException)
        {
            downloadWindow.Close();
            AppLogger.Console("Téléchargement annulé par l'utilisateur");
            try
            {
                if (File.Exists(tempPath)) File.Delete(tempPath); // nettoyage fichier partiel
            }
            catch (Exception cleanupEx)
            {
                AppLogger.Error(cleanupEx, "Impossible de supprimer le fichier temporaire");
            }
        }
        catch (Exception ex)
        {
            // This also catches the Win32Exception thrown when the elevation prompt is declined.
            downloadWindow.Close();
            try
            {
                if (File.Exists(tempPath)) File.Delete(tempPath);
            }
            catch (Exception cleanupEx)
            {
                AppLogger.Error(cleanupEx, "Impossible de supprimer le fichier temporaire après erreur");
            }
            AppLogger.Error(ex, $"Erreur download : {ex.Message}");
            await _showDialog($"Erreur lors du téléchargement.\n", false);
            // After any failure the whole check runs again, so the same version can be offered
            // again right away.
            await CheckAndHandleAsync();
        }
    }

    /// <summary>
    /// Calcule le hash SHA256 d'un fichier.
    /// </summary>
    /// <param name="filePath">Chemin du fichier.</param>
    /// <returns>Hash hexadécimal en minuscules (sans tirets).</returns>
    private async Task<string> CalculateFileHash(string filePath)
    {
        using var sha256 = System.Security.Cryptography.SHA256.Create();
        using var fileStream = File.OpenRead(filePath);
        var hashBytes = await sha256.ComputeHashAsync(fileStream);
        // BitConverter gives "AB-CD-…". Removing the dashes and lowercasing gives 64 hex
        // characters.
        return BitConverter.ToString(hashBytes).Replace("-", "").ToLowerInvariant();
    }
}
