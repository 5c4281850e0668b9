/*
 * Persists per-user settings as indented JSON in a fixed file under the roaming application-data
 * folder. LoadOrDefault never throws: on a missing file, a JSON null or any exception it returns
 * fresh defaults, and the message says which case happened. Save creates the folder when needed,
 * stamps LastSavedUtc, writes the file, and reports success as a bool plus message instead of
 * throwing.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Collections.Generic;

namespace CaltaNo.Universal.Bindings.Settings
{
    public sealed class UserSettings
    {
        /// <summary>
        /// Stored and loaded as written; loading does not check it.
        /// </summary>
        public int SchemaVersion { get; set; } = 1;

        // Geometry (screen coords)
        public int? WindowX { get; set; }
        public int? WindowY { get; set; }
        public int? WindowW { get; set; }
        public int? WindowH { get; set; }
        public bool WindowMaximized { get; set; }

        public string? LastSelectedDeviceKey { get; set; }

        public Dictionary<string, string> Bindings { get; set; } = new();
        public Dictionary<string, bool> Flags { get; set; } = new();

        /// <summary>
        /// New instances, including the defaults returned on a failed load, carry the creation time
        /// until Save overwrites it.
        /// </summary>
        public DateTime LastSavedUtc { get; set; } = DateTime.UtcNow;
    }

    public sealed class SettingsStore
    {
        private static readonly JsonSerializerOptions _jsonOptions = new()
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        public string FolderPath { get; }
        public string FilePath { get; }

        /// <summary>
        /// For example, %AppData%\CaltaNo\UniversalBindings\settings.json, one file per Windows
        /// user.
        /// </summary>
        public SettingsStore(string companyFolderName = "CaltaNo", string appFolderName = "UniversalBindings")
        {
            // The constructor only computes paths; nothing on disk is touched until Save.
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            FolderPath = Path.Combine(appData, companyFolderName, appFolderName);
            FilePath = Path.Combine(FolderPath, "settings.json");
        }

        public UserSettings LoadOrDefault(out string message)
        {
            try
            {
                if (!File.Exists(FilePath))
                {
                    message = "No previous settings found. Using defaults.";
                    return new UserSettings();
                }

                string json = File.ReadAllText(FilePath, Encoding.UTF8);
                var settings = JsonSerializer.Deserialize<UserSettings>(json, _jsonOptions);
                // A file containing the JSON literal null yields defaults but is still reported as
                // loaded.
                if (settings == null) settings = new UserSettings();

                message = "Loaded previous settings.";
                return settings;
            }
            catch (Exception ex)
            {
                // Read errors, access errors and JSON errors all land here, and the exception text
                // is appended to the message.
                message = "Failed to load settings. Using defaults. " + ex.Message;
                return new UserSettings();
            }
        }

        public bool Save(UserSettings settings, out string message)
        {
            try
            {
                // Creating a folder that already exists is harmless, so this runs on every save.
                Directory.CreateDirectory(FolderPath);
                // The timestamp is set on the caller's object before serializing, so it stays
                // changed even if the write then fails.
                settings.LastSavedUtc = DateTime.UtcNow;

                string json = JsonSerializer.Serialize(settings, _jsonOptions);

                File.WriteAllText(FilePath, json, Encoding.UTF8);

                message = "Saved settings.";
                return true;
            }
            catch (Exception ex)
            {
                message = "Failed to save settings. " + ex.Message;
                return false;
            }
        }
    }
}
