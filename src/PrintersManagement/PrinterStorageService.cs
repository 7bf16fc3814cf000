using RelayClient.Logger;
using RelayClient.PrintersManagement.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace RelayClient.PrintersManagement;

/// <summary>
/// Keeps the printer list in printers.json under the local application data folder, and caches the
/// default printer in memory.
/// </summary>
public class PrinterStorageService : IPrinterStorageService
{
    private readonly string _path;
    private readonly IPrinterDiscoveryService _printerDiscoveryService;
    private readonly object _lock = new();
    private PrinterInfo? _defautPrinter;

    public PrinterStorageService(IPrinterDiscoveryService printerDiscoveryService)
    {
        var assemblyName = System.Reflection.Assembly.GetExecutingAssembly().GetName().Name;
        var documentsFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var folderPath = Path.Combine(documentsFolder, assemblyName!);

        if (!Directory.Exists(folderPath))
        {
            Directory.CreateDirectory(folderPath);
        }

        _path = Path.Combine(folderPath, "printers.json");

        _printerDiscoveryService = printerDiscoveryService;

        // On first run the file is seeded from the OS list. Otherwise it is reconciled with the OS
        // list, then the default is re-read from disk.
        if (!File.Exists(_path))
        {
            initStoragePrinter();
        }
        else
        {
            CheckAndUpdateStoragePrinters();
            loadDefautPrinter();
        }
    }
    /// <summary>
    /// Initial save of the printers list.
    /// </summary>
    private void initStoragePrinter()
    {
        List<PrinterInfo> printers = _printerDiscoveryService.GetInstalledPrinters().ToList();


        lock (_lock)
        {
            try
            {
                var json = JsonSerializer.Serialize(printers, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(_path, json);

                AppLogger.Console(
                    $"Imprimantes enregistrée à l'emplacement : {_path}"
                );
            }
            catch (Exception ex)
            {
                AppLogger.Error(ex, "Erreur lors de la sauvegarde des imprimantes");
                // On a write failure the cached default is left as it was, so the default is never
                // taken from a list that was not saved.
                return;
            }
        }

        _defautPrinter = null;
        if (printers == null) return;

        // If several entries are flagged default, the last one wins.
        foreach (var printer in printers)
        {
            if (printer.IsDefault)
            {
                _defautPrinter = printer;
            }
        }
    }

    /// <summary>
    /// Update the default printer file based on current system printers.
    /// </summary>
    public void CheckAndUpdateStoragePrinters()
    {
        var systemPrinters = _printerDiscoveryService
            .GetInstalledPrinters()
            .ToList();

        // If the file is missing, empty, invalid or deserializes to null, the list stays empty, so
        // the OS default is chosen.
        var storedPrinters = new List<PrinterInfo>();

        lock (_lock)
        {
            try
            {
                if (File.Exists(_path))
                {
                    storedPrinters = LoadStoredPrinters() ?? new List<PrinterInfo>();
                }

                // 1. Fix Conflict Logic
                var existingDefault = storedPrinters.FirstOrDefault(p => p.IsDefault);

                string? targetDefaultName;
                // If the printer we thought was default still exists, keep it as "Source of Truth"
                if (existingDefault != null && systemPrinters.Any(p => p.Equals(existingDefault)))
                {
                    targetDefaultName = existingDefault.Name;
                }
                else
                {
                    // Only ask the OS if our saved Truth is missing/invalid
                    var osDefault = systemPrinters.FirstOrDefault(p => p.IsDefault) ?? systemPrinters.FirstOrDefault();
                    // Null when no printers are installed, so no entry is marked default.
                    targetDefaultName = osDefault?.Name;
                }

                // 2. Map status updates from System -> Storage
                var updatedPrinters = new List<PrinterInfo>();
                foreach (var systemPrinter in systemPrinters)
                {
                    bool isDesignatedDefault = string.Equals(systemPrinter.Name, targetDefaultName, StringComparison.OrdinalIgnoreCase);

                    // A new list is built from the system printers, so printers uninstalled since
                    // the last save are dropped from the file.
                    updatedPrinters.Add(new PrinterInfo
                    {
                        Name = systemPrinter.Name,
                        Status = systemPrinter.Status, // Update the "Is online/offline" status
                        IsDefault = isDesignatedDefault
                    });
                }

                // 3. Optimization: Only write to disk if the list has actually changed
                if (HasPrinterListChanged(storedPrinters, updatedPrinters))
                {
                    var json = JsonSerializer.Serialize(updatedPrinters, new JsonSerializerOptions { WriteIndented = true });
                    File.WriteAllText(_path, json);
                    AppLogger.Console($"Liste des imprimantes mise à jour sans conflit à : {_path}");
                }

                // Refreshed even when nothing is written, so the cache always follows the
                // reconciled list.
                _defautPrinter = updatedPrinters.FirstOrDefault(p => p.IsDefault);
            }
            catch (Exception ex)
            {
                AppLogger.Error(ex, "Erreur lors de la mise à jour sans conflit du fichier d'imprimantes.");
            }
        }
    }

    /// <summary>
    /// Returns true when the two lists differ by count, name, status or default flag.
    /// </summary>
    private bool HasPrinterListChanged(List<PrinterInfo> saved, List<PrinterInfo> updated)
    {
        if (saved.Count != updated.Count) return true;

        // Compare based on names and status
        var savedDict = saved.ToDictionary(p => p.Name!, StringComparer.OrdinalIgnoreCase);
        foreach (var p in updated)
        {
            if (!savedDict.TryGetValue(p.Name!, out var existing)) return true;
            if (existing.Status != p.Status || existing.IsDefault != p.IsDefault) return true;
        }

        return false;
    }


    /// <summary>
    /// Load the printers file and cache the default one.
    /// </summary>
    private void loadDefautPrinter()
    {
        // Null when the file is unreadable or holds invalid JSON, and the cached default is then
        // cleared.
        var printers = LoadStoredPrinters();

        _defautPrinter = null;
        if (printers == null) return;

        foreach (var printer in printers)
        {
            if (printer.IsDefault)
            {
                _defautPrinter = printer;
            }
        }
    }


    /// <summary>
    /// Update the default printer file based on current system printers.
    /// </summary>
    public void UpdatePrinterNameAndStatus()
    {
        List<PrinterInfo> printers = _printerDiscoveryService.GetInstalledPrinters().ToList();

        // Only moves the flag when the cached default is still installed. Otherwise the OS default
        // flags are written as they are.
        foreach (var printer in printers)
        {
            if (printer.Equals(_defautPrinter))
            {
                foreach (var pr in printers)
                {
                    pr.IsDefault = false;
                }
                printer.IsDefault = true;
            }
        }

        // The file is rewritten from the OS list, then the default is re-read from that file.
        writePrinters(printers);

        loadDefautPrinter();
    }

    /// <summary>
    /// Update the default printer in the storage file.
    /// </summary>
    /// <param name="printerUpdate">
    /// Printer information to update.
    /// </param>
    private bool updateDefautPrinter(PrinterInfo printerUpdate)
    {
        var printers = LoadStoredPrinters();
        if (printers == null) return false;

        foreach (var printer in printers)
        {
            // Returns false, and writes nothing, when the printer is not in the stored list.
            if (printer.Equals(printerUpdate))
            {
                foreach (var p in printers)
                {
                    p.IsDefault = false;
                }
                printer.IsDefault = true;
                writePrinters(printers);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Load the printers file safely.
    /// </summary>
    /// <returns>
    /// A list of printer information objects, or null if the file
    /// cannot be read or does not contain a valid list.
    /// </returns>
    public List<PrinterInfo>? LoadStoredPrinters()
    {
        lock (_lock)
        {
            try
            {
                // Only logged. The read below then throws FileNotFoundException, which the general
                // catch turns into null.
                if (!File.Exists(_path))
                {
                    AppLogger.Security("Fichier de stockage des imprimantes impossible à créer");
                }

                var json = File.ReadAllText(_path);

                // An empty file is handled as invalid JSON so that it takes the same null path.
                if (string.IsNullOrWhiteSpace(json))
                    throw new JsonException("Fichier vide");

                var printers = JsonSerializer.Deserialize<List<PrinterInfo>>(json);
                if (printers == null)
                {
                    AppLogger.Console("Liste d'imprimante vide");
                }
                return printers;
            }
            catch (JsonException ex)
            {
                AppLogger.Security($"[CONFIG] JSON invalide détecté : {ex.Message}. Réinitialisation du fichier...");
                return null;
            }
            catch (Exception ex)
            {
                AppLogger.Error(ex, "[CONFIG] Erreur critique");
                return null;
            }
        }
    }

    /// <summary>
    /// Set the default printer.
    /// </summary>
    /// <param name="printer">
    /// Printer information to set as default.
    /// </param>
    /// <returns>
    /// True if the default printer was successfully updated, otherwise false.
    /// </returns>
    public bool setDefautPrinter(PrinterInfo printer)
    {
        var isUpdate = updateDefautPrinter(printer);
        if (isUpdate)
        {
            // The caller's instance is cached, not the stored one, so its IsDefault may still be
            // false.
            _defautPrinter = printer;
        }
        return isUpdate;
    }

    /// <summary>
    /// Return the default printr
    /// </summary>
    /// <returns>A PrinterInfo or null</returns>
    public PrinterInfo? getDefautPrinter()
    {
        return _defautPrinter;
    }


    /// <summary>
    /// Writes the given list of printers to the storage file.
    /// </summary>
    /// <param name="printers">The list of <see cref="PrinterInfo"/> objects to persist.</param>
    private void writePrinters(List<PrinterInfo> printers)
    {
        lock (_lock)
        {
            try
            {
                var json = JsonSerializer.Serialize(printers, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(_path, json);

                AppLogger.Console(
                    $"Imprimantes enregistrée à l'emplacement : {_path}"
                );
            }
            catch (Exception ex)
            {
                AppLogger.Error(ex, "Erreur lors de la sauvegarde des imprimantes");
            }
        }
    }
}
