/*
 * Resolves fixed file and folder locations under a LanriVio folder in the machine-wide common
 * application data directory. It also determines once whether the process runs as administrator.
 */
using System;
using System.IO;
using System.Security.Principal;

namespace LanriVio.Core
{
    /// <summary>
    /// Locatii unice pentru date. Totul in C:\ProgramData\LanriVio.
    /// </summary>
    public static class AppPaths
    {
        public static string DataDir => _dataDir;
        /// <summary>
        /// Computed once at type initialization, and every path property below is built from it on
        /// each access.
        /// </summary>
        private static readonly string _dataDir =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                         "LanriVio");

        public static string BackupFile     => Path.Combine(DataDir, "backup.xml");
        public static string LogFile        => Path.Combine(DataDir, "log.txt");
        public static string SettingsFile   => Path.Combine(DataDir, "settings.json");
        public static string SuspendedFile  => Path.Combine(DataDir, "suspended.txt");
        public static string StartupBackupDir
            => Path.Combine(DataDir, "StartupBackup");
        public static string ArchiveDir
            => Path.Combine(DataDir, "Archive");

        public static bool IsAdmin => _isAdmin;
        private static readonly bool _isAdmin = ComputeIsAdmin();

        /// <summary>
        /// Creates the data folder and its two subfolders. CreateDirectory leaves existing folders
        /// alone, and any failure is ignored, so later file writes can still throw.
        /// </summary>
        public static void Ensure()
        {
            try
            {
                Directory.CreateDirectory(DataDir);
                Directory.CreateDirectory(StartupBackupDir);
                Directory.CreateDirectory(ArchiveDir);
            }
            catch { /* best-effort */ }
        }

        /// <summary>
        /// Runs once, when the static field is initialized. If the current Windows identity cannot
        /// be read, the result is false instead of an exception.
        /// </summary>
        private static bool ComputeIsAdmin()
        {
            try
            {
                using var id = WindowsIdentity.GetCurrent();
                var p = new WindowsPrincipal(id);
                return p.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch { return false; }
        }
    }
}
