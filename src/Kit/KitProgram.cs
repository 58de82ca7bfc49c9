using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    internal static class AppInfo
    {
        public static string ProductName { get; private set; }
        /// <summary>Marks the site links this program opens.</summary>
        public static string AppId { get; private set; }
        public static string Version { get; private set; }

        public static void Init(string productName, string appId, string version)
        {
            ProductName = productName; AppId = appId; Version = version;
        }
    }

    internal static class KitProgram
    {
        /// <summary>The value after the option; null when the option is absent, "" when nothing follows it.</summary>
        public static string Option(string[] args, string name)
        {
            int i = Array.FindIndex(args, a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
            if (i < 0) return null;
            return i + 1 < args.Length ? args[i + 1] : "";
        }

        public static bool HasFlag(string[] args, string name)
        {
            return Array.Exists(args, a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
        }

        public static int Run(string[] args, Func<string[], Form> create)
        {
            // Errors on the UI thread end Application.Run here, where they are logged, instead of
            // in the framework's own error dialog.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                Application.Run(create(args));
                return 0;
            }
            catch (Exception ex)
            {
                LogError(ex);
                MessageBox.Show(ex.Message, AppInfo.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 1;
            }
        }

        private static readonly object logLock = new object();

        public static void LogError(Exception ex)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppInfo.ProductName ?? "LanmeLio");
                Directory.CreateDirectory(dir);
                lock (logLock)
                    File.AppendAllText(Path.Combine(dir, "error.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + ex + Environment.NewLine);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
