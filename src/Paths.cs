/*
 * Every path derives from WorkRoot, which is computed once when the type is first used, while the
 * other properties are recomputed on each access. EnsureFolders creates the four subfolders, and
 * WorkRoot with them. It can be called repeatedly, since Directory.CreateDirectory leaves existing
 * folders alone.
 */
namespace CaltaNo.Universal.Bindings
{
    /// <summary>
    /// Fixed locations for config, logs, backups and releases under one work root in the user's
    /// documents.
    /// </summary>
    internal static class Paths
    {
        public static readonly string WorkRoot = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "CALTANO APP",
            "UNIVERSAL BINDINGS WORK FOLDER");

        public static string ConfigDir => Path.Combine(WorkRoot, "Config");
        public static string LogsDir => Path.Combine(WorkRoot, "Logs");
        public static string BackupDir => Path.Combine(WorkRoot, "Backup");
        public static string ReleasesDir => Path.Combine(WorkRoot, "Releases");

        public static string BindingsJsonPath => Path.Combine(ConfigDir, "bindings.json");

        public static void EnsureFolders()
        {
            Directory.CreateDirectory(ConfigDir);
            Directory.CreateDirectory(LogsDir);
            Directory.CreateDirectory(BackupDir);
            Directory.CreateDirectory(ReleasesDir);
        }

        public static string LogFilePath => Path.Combine(LogsDir, "CaltaNo.Universal.Bindings.log");
    }
}
