using System;
using System.IO;
using System.Windows;
using ZalleRia.Properties;

namespace ZalleRia
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Shows the progress of a first start; FreshInstall writes to it.
        /// </summary>
        public static ISplashScreen splashScreen;

        /// <summary>
        /// Fills in the data folders, brings over the data of a prior install on a first start,
        /// and opens the main window. The app runs until the main window closes; the splash window
        /// closes before it opens.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            Settings.Default.DBPath = DataFolder(Settings.Default.DBPath, Path.Combine("Database", Settings.Default.DBNameDefault), true);
            Settings.Default.ImagePath = DataFolder(Settings.Default.ImagePath, @"Images\", false);
            Settings.Default.SetupsPath = DataFolder(Settings.Default.SetupsPath, "Setups", false);
            Settings.Default.FirmwarePath = DataFolder(Settings.Default.FirmwarePath, "Firmware", false);
            Settings.Default.HelpStepsPath = DataFolder(Settings.Default.HelpStepsPath, "HelpSteps", false);
            Settings.Default.ThemesPath = DataFolder(Settings.Default.ThemesPath, "Themes", false);
            Settings.Default.AppUpdatePath = DataFolder(Settings.Default.AppUpdatePath, "iDSPUpdates", false);
            // Saved now, as the import below reloads the settings and then reads DBPath to tell
            // whether a prior version's settings were found.
            Settings.Default.Save();

            ZalleRia.MainWindow.EnableLogFile = Settings.Default.EnableLogFile;
            iDSPLog.StartLog();

            if (Settings.Default.FreshInstall)
            {
                SplashWin splash = new SplashWin();
                splashScreen = splash;
                splash.Show();
                FreshInstall.ImportPriorVersionAppData_and_Config();
                if (Settings.Default.EnableNFC)
                {
                    FreshInstall.InstallSmartCardDriver();
                }
                Settings.Default.FreshInstall = false;
                Settings.Default.Save();
                splashScreen.LoadComplete();
            }

            if (!File.Exists(Settings.Default.DBPath))
            {
                FreshInstall.TryImportLegacyDatabase();
            }

            MainWindow mainWin = new MainWindow();
            this.MainWindow = mainWin;
            this.ShutdownMode = ShutdownMode.OnMainWindowClose;
            mainWin.Show();
        }

        /// <summary>
        /// Gives path, or when it is empty the named place under LocalUserAppDataPath, and makes
        /// its folder (for a file, the folder that holds it).
        /// </summary>
        private static string DataFolder(string path, string name, bool isFile)
        {
            if (string.IsNullOrEmpty(path))
            {
                path = Path.Combine(System.Windows.Forms.Application.LocalUserAppDataPath, name);
            }
            Directory.CreateDirectory(isFile ? Path.GetDirectoryName(path) : path);
            return path;
        }
    }
}
