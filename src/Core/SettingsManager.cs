using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace LanriVio.Core
{
    /// <summary>User settings, stored as JSON in AppPaths.SettingsFile.</summary>
    public sealed class AppSettings
    {
        public bool MinimizeToTray { get; set; } = true;
        public bool TrayHintShown { get; set; }

        // game booster
        public bool GameBoosterEnabled { get; set; } = true;
        public bool AutoDetectLibraryGames { get; set; } = true;
        public List<string> CustomGames { get; set; } = new();
        public List<string> CustomGameFolders { get; set; } = new();
        public List<string> CustomGameExePaths { get; set; } = new();
        /// <summary>0 = all cores, 1 = physical cores only.</summary>
        public int GameAffinityMode { get; set; }
        public bool PurgeRamOnGameStart { get; set; }
        public bool SuspendBackgroundEnabled { get; set; }
        public List<string> SuspendList { get; set; } = new();
        /// <summary>0 = off, 1 = 1 ms, 2 = 0.5 ms.</summary>
        public int TimerMode { get; set; }
        public bool TimerOnlyInGame { get; set; } = true;

        // memory
        public bool AutoRamCleanEnabled { get; set; }
        /// <summary>Memory load in percent at which the automatic clean runs.</summary>
        public int AutoRamThreshold { get; set; } = 85;

        // statistics
        public DateTime? LastSmartBoost { get; set; }
        public double TotalFreedMb { get; set; }

        /// <summary>Base URL of the app's server for sign-in, account and checkout (not the licence).</summary>
        public string AppServerUrl { get; set; } = "https://account-service.example";
    }

    public static class SettingsManager
    {
        /// <summary>Shared by every JSON file the app writes (settings, backups).</summary>
        public static JsonSerializerSettings JsonSettings { get; } = new()
        {
            Formatting = Formatting.Indented,
            // Lists are replaced, not appended to the defaults the constructor put in.
            ObjectCreationHandling = ObjectCreationHandling.Replace,
        };

        public static AppSettings Current { get; private set; } = new();

        /// <summary>Reads the settings file; a missing or damaged file gives the defaults.</summary>
        public static void Load()
        {
            try
            {
                Current = File.Exists(AppPaths.SettingsFile)
                    ? JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(AppPaths.SettingsFile), JsonSettings) ?? new AppSettings()
                    : new AppSettings();
            }
            catch (Exception ex)
            {
                Logger.Warn("Settings file unreadable, defaults used", ex);
                Current = new AppSettings();
            }
        }

        public static void Save()
        {
            try
            {
                AppPaths.Ensure();
                // Written to a temporary file first, so a crash mid-write leaves the old file whole.
                var tmp = AppPaths.SettingsFile + ".tmp";
                File.WriteAllText(tmp, JsonConvert.SerializeObject(Current, JsonSettings));
                File.Move(tmp, AppPaths.SettingsFile, overwrite: true);
            }
            catch (Exception ex) { Logger.Warn("Settings not saved", ex); }
        }
    }
}
