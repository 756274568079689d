/*
 * Moves a previous installation's database, asset files and user settings into the current
 * version's per-user AppData folders, and also offers helpers to install a smartcard driver and to
 * read the operating system's name. ImportPriorVersionAppData_and_Config is the main entry: it
 * saves the current path settings, calls Settings.Upgrade(), and then takes one of three branches.
 * Two branches fall back to ImportFromLegacyInstallerLayout and
 * ImportSettingsFromAnyPriorIsolationTree. The third copies database, Setups, Firmware, HelpSteps
 * and Images files from the prior per-version folder and then runs the same two fallbacks. Every
 * branch restores the saved paths, resets a photo image that can't be found, and saves the
 * settings. The methods share no state except Properties.Settings.Default, and many file errors
 * are logged through iDSPLog and skipped rather than thrown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Windows;
using Xceed.Wpf.Toolkit;
using System.Collections.ObjectModel;
using System.Management;
using MessageBoxResult = System.Windows.MessageBoxResult;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;

namespace ZalleRia
{
    /// <summary>
    /// Has no fields except a constant and the list of setting names. Every method reads or writes
    /// the shared Properties.Settings.Default, so the order in which the migration steps run
    /// decides which value ends up saved.
    /// </summary>
    static class FreshInstall
    {
        /// <summary>Legacy iDSP data root under %LOCALAPPDATA%.</summary>
        private const string LegacyAppDataSubPath = @"EltaVia\Listen iDSP";

        /// <summary>
        /// Tries to import the database (and related assets) from the legacy installer layout.
        /// Returns true if the import ran without an exception, false otherwise.
        /// </summary>
        public static bool TryImportLegacyDatabase()
        {
            // Any exception from the import becomes a false return with its message logged. This
            // includes directory enumeration errors that ImportFromLegacyInstallerLayout does not
            // catch itself.
            try
            {
                ImportFromLegacyInstallerLayout();
                // Also returns true when nothing was imported, for example when there is no legacy
                // root or no candidate folder, because those cases return normally.
                return true;
            }
            catch (Exception ex)
            {
                iDSPLog.WriteLine("TryImportLegacyDatabase failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Walks the legacy per-version data folders under %LOCALAPPDATA%, picks the highest
        /// prior version that holds a Database\&lt;DBNameDefault&gt; file and copies its
        /// Database files (and Images, Setups, Firmware, HelpSteps, Themes, access.txt and
        /// iDSPUpdates\internal.txt) into the current AppData tree.
        /// An existing destination DB that differs in size from the legacy DB, or is newer,
        /// is left untouched.
        /// </summary>
        static void ImportFromLegacyInstallerLayout()
        {
            // LocalApplicationData resolves for the current user, so legacy data is only looked
            // for in this user's profile.
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string legacyAppDataRoot = Path.Combine(localAppData, LegacyAppDataSubPath);

            if (!Directory.Exists(legacyAppDataRoot))
            {
                iDSPLog.WriteLine("No legacy-installer data root at: " + legacyAppDataRoot);
                return;
            }

            Version currentVersion = NormalizeVersion(Assembly.GetExecutingAssembly().GetName().Version);
            string dbFileName = ZalleRia.Properties.Settings.Default.DBNameDefault;

            // Find prior-version subfolders that contain Database\<dbFileName>.
            List<KeyValuePair<Version, string>> candidates = new List<KeyValuePair<Version, string>>();
            // Only top-level folders are examined. A folder whose name does not parse as a version
            // is skipped by TryParse.
            foreach (var dir in Directory.EnumerateDirectories(legacyAppDataRoot, "*.*", SearchOption.TopDirectoryOnly))
            {
                string dirName = Path.GetFileName(dir);
                Version ver;
                if (!Version.TryParse(dirName, out ver)) continue;
                ver = NormalizeVersion(ver);
                // Skipping the current version's own folder keeps it from becoming its own source.
                // Only equality is excluded, so a folder with a higher version than the running
                // assembly can still be chosen.
                if (ver == currentVersion) continue;

                string candidateDb = Path.Combine(dir, "Database", dbFileName);
                // A version folder without the database file is ignored even if it holds assets,
                // so assets are only ever taken from a folder that also supplies the database.
                if (!File.Exists(candidateDb)) continue;

                candidates.Add(new KeyValuePair<Version, string>(ver, dir));
            }

            if (candidates.Count == 0)
            {
                iDSPLog.WriteLine("Legacy-installer data root has no prior version with a populated database.");
                return;
            }

            candidates.Sort((a, b) => b.Key.CompareTo(a.Key));
            Version priorVersion = candidates[0].Key;
            string priorVersionDir = candidates[0].Value;
            string legacyDbDir = Path.Combine(priorVersionDir, "Database");
            string legacyDbFile = Path.Combine(legacyDbDir, dbFileName);

            // Uses the configured DBPath when one is set. Otherwise it builds the default
            // location, Database\<DBNameDefault>, under the current version's
            // LocalUserAppDataPath.
            string destDbPath = ZalleRia.Properties.Settings.Default.DBPath;
            if (string.IsNullOrEmpty(destDbPath))
            {
                string localUserAppData = System.Windows.Forms.Application.LocalUserAppDataPath;
                string destDbDir = Path.Combine(localUserAppData, "Database");
                destDbPath = Path.Combine(destDbDir, ZalleRia.Properties.Settings.Default.DBNameDefault);
            }
            // The destination directory is created before the comparison, so the copy loop below
            // always has a target folder.
            string destDbDir2 = Path.GetDirectoryName(destDbPath);
            if (!Directory.Exists(destDbDir2)) Directory.CreateDirectory(destDbDir2);

            // Leave the current DB alone if its size differs from the legacy copy or it is
            // newer; that protects a DB the user has already worked with in the current tree.
            if (File.Exists(destDbPath))
            {
                // The check only runs when a destination database exists; with no destination file
                // the legacy files are always copied. Example: both files are 4 MB and the
                // destination was last written before the legacy file, so destDiffers is false and
                // the copy overwrites the destination. If the sizes differ, or the destination is
                // newer, it is kept.
                FileInfo destInfo = new FileInfo(destDbPath);
                FileInfo legacyInfo = new FileInfo(legacyDbFile);
                bool destDiffers = destInfo.Length != legacyInfo.Length
                                || destInfo.LastWriteTimeUtc > legacyInfo.LastWriteTimeUtc;

                if (destDiffers)
                {
                    iDSPLog.WriteLine("Destination DB at " + destDbPath + " already differs from legacy DB; leaving it untouched.");
                    // DBPath is still pointed at the kept destination so the settings match the
                    // file in use. No assets are copied on this path.
                    ZalleRia.Properties.Settings.Default.DBPath = destDbPath;
                    return;
                }
            }

            // Copies every top-level file in the legacy Database folder and overwrites existing
            // files. A failure is logged and the loop goes on, so a partial copy is possible.
            foreach (string legacyFile in Directory.GetFiles(legacyDbDir))
            {
                string destFile = Path.Combine(destDbDir2, Path.GetFileName(legacyFile));
                try
                {
                    File.Copy(legacyFile, destFile, true);
                }
                catch (Exception ex)
                {
                    iDSPLog.WriteLine("Legacy DB file copy failed for " + legacyFile + ": " + ex.Message);
                }
            }

            // DBPath is updated even if some individual file copies failed above.
            ZalleRia.Properties.Settings.Default.DBPath = destDbPath;
            iDSPLog.WriteLine("Migrated legacy database from " + legacyDbFile + " (version " + priorVersion + ") to " + destDbPath);

            // Assets always go under the current version's LocalUserAppDataPath, even when DBPath
            // points to a custom location.
            string currentAppDataPath = System.Windows.Forms.Application.LocalUserAppDataPath;

            // Only Setups and Firmware are copied with their subfolders; Images, HelpSteps and
            // Themes copy top-level files only.
            CopyLegacyAssetFolder(priorVersionDir, currentAppDataPath, "Images");
            CopyLegacyAssetFolder(priorVersionDir, currentAppDataPath, "Setups", recursive: true);
            CopyLegacyAssetFolder(priorVersionDir, currentAppDataPath, "Firmware", recursive: true);
            CopyLegacyAssetFolder(priorVersionDir, currentAppDataPath, "HelpSteps");
            CopyLegacyAssetFolder(priorVersionDir, currentAppDataPath, "Themes");

            // These single files are copied only if they are absent at the destination, unlike the
            // database files above, which are overwritten.
            CopyLegacyAssetFile(priorVersionDir, currentAppDataPath, "access.txt");

            CopyLegacyAssetFile(priorVersionDir, currentAppDataPath, Path.Combine("iDSPUpdates", "internal.txt"));
        }

        /// <summary>
        /// Copies files from a legacy per-version asset folder (e.g. &lt;legacy&gt;\16.4.109\Images)
        /// into the equivalent subfolder under the current AppData tree. Existing destination files
        /// are never overwritten, so repeated calls are harmless.
        /// </summary>
        static void CopyLegacyAssetFolder(string legacyVerRoot, string currentAppDataPath, string subFolder, bool recursive = false)
        {
            // subFolder is relative and is combined identically with both roots, so the layout
            // under the new root mirrors the legacy one.
            string src = Path.Combine(legacyVerRoot, subFolder);
            string dst = Path.Combine(currentAppDataPath, subFolder);

            if (!Directory.Exists(src))
            {
                iDSPLog.WriteLine("Legacy asset folder not present, skipping: " + src);
                return;
            }

            try
            {
                // If the destination folder can't be created, only this folder's migration is
                // abandoned; the caller goes on to the next asset.
                if (!Directory.Exists(dst)) Directory.CreateDirectory(dst);
            }
            catch (Exception ex)
            {
                iDSPLog.WriteLine("Could not create destination folder '" + dst + "': " + ex.Message);
                return;
            }

            SearchOption opt = recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            int copied = 0, skipped = 0;

            string[] sourceFiles;
            try
            {
                // Files are listed into an array first, so an enumeration error aborts this folder
                // before any copy starts.
                sourceFiles = Directory.GetFiles(src, "*", opt);
            }
            catch (Exception ex)
            {
                iDSPLog.WriteLine("Could not enumerate legacy folder '" + src + "': " + ex.Message);
                return;
            }

            foreach (string sourceFile in sourceFiles)
            {
                // Builds the path relative to src and reuses it under dst. Example: src
                // C:\L\16.4.109\Setups and file C:\L\16.4.109\Setups\A\b.set give "A\b.set", then
                // dst\A\b.set. This assumes GetFiles returns paths that begin with src exactly as
                // passed.
                string rel = sourceFile.Substring(src.Length).TrimStart('\\', '/');
                string destFile = Path.Combine(dst, rel);
                try
                {
                    string destDirOfFile = Path.GetDirectoryName(destFile);
                    // Creates the nested subfolders that a recursive copy needs before copying
                    // into them.
                    if (!string.IsNullOrEmpty(destDirOfFile) && !Directory.Exists(destDirOfFile))
                    {
                        Directory.CreateDirectory(destDirOfFile);
                    }

                    // An existing file is counted as skipped and never replaced, so a rerun copies
                    // only the files that are still missing.
                    if (File.Exists(destFile))
                    {
                        skipped++;
                        continue;
                    }
                    // Passing overwrite=false also makes the copy throw, and get logged, if the
                    // file appears between the check and the copy.
                    File.Copy(sourceFile, destFile, false);
                    copied++;
                }
                catch (Exception ex)
                {
                    iDSPLog.WriteLine("Failed to migrate '" + sourceFile + "' -> '" + destFile + "': " + ex.Message);
                }
            }

            // Files that failed to copy are counted in neither total, so copied plus skipped can
            // be less than the number of source files.
            iDSPLog.WriteLine("Legacy '" + subFolder + "' migration: copied=" + copied + ", skipped(existing)=" + skipped + ", from=" + src);
        }

        /// <summary>
        /// Copies a single file from a legacy per-version folder to the same relative path under
        /// the new AppData root, only if it doesn't already exist at the destination.
        /// </summary>
        static void CopyLegacyAssetFile(string legacyVerRoot, string currentAppDataPath, string relativePath)
        {
            // relativePath may include a subfolder, as in iDSPUpdates\internal.txt, and maps to
            // the same relative path under both roots.
            string src = Path.Combine(legacyVerRoot, relativePath);
            string dst = Path.Combine(currentAppDataPath, relativePath);

            if (!File.Exists(src))
            {
                iDSPLog.WriteLine("Legacy asset file not present, skipping: " + src);
                return;
            }
            // An existing destination is always left as it is, so a file already present in the
            // current install wins over the legacy copy.
            if (File.Exists(dst))
            {
                iDSPLog.WriteLine("Destination already exists, leaving untouched: " + dst);
                return;
            }

            try
            {
                string destDir = Path.GetDirectoryName(dst);
                // Creates a missing parent folder, such as iDSPUpdates, before copying into it.
                if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir)) Directory.CreateDirectory(destDir);
                File.Copy(src, dst, false);
                iDSPLog.WriteLine("Migrated legacy file " + src + " -> " + dst);
            }
            catch (Exception ex)
            {
                iDSPLog.WriteLine("Failed to migrate '" + src + "' -> '" + dst + "': " + ex.Message);
            }
        }
        /// <summary>
        /// Replaces PhotoIDImage with PhotoIDDefault when the name is empty or no file exists under
        /// ImagePath. The change is only in memory; every caller calls Save() afterwards.
        /// </summary>
        static void ResetMissingPhotoIDToDefault()
        {
            // ResetMissingPhotoIDToDefault: PhotoIDImage in user.config may point at an
            // image that doesn't exist in the freshly-migrated ImagePath.
            string photoImgName = ZalleRia.Properties.Settings.Default.PhotoIDImage;
            // The ?? "" guards keep Path.Combine from throwing on a null setting. With an empty
            // ImagePath the name alone is checked, relative to the working directory.
            string photoImgPath = System.IO.Path.Combine(ZalleRia.Properties.Settings.Default.ImagePath ?? "", photoImgName ?? "");
            if (string.IsNullOrEmpty(photoImgName) || !System.IO.File.Exists(photoImgPath))
            {
                string defaultPhotoId = ZalleRia.Properties.Settings.Default.PhotoIDDefault;
                iDSPLog.WriteLine("PhotoIDImage '" + photoImgName + "' not found at '" + photoImgPath + "'; resetting to default '" + defaultPhotoId + "'.");
                ZalleRia.Properties.Settings.Default.PhotoIDImage = defaultPhotoId;
            }
        }

        /// <summary>
        /// Does anything only when the OS caption contains "Windows 7". On any other OS it returns
        /// false without running the installer, so false means either "not Windows 7" or "launch
        /// failed".
        /// </summary>
        public static bool InstallSmartCardDriver()
        {
            if (GetOSFriendlyName().Contains("Windows 7") == true)
            {
                App.splashScreen.AddMessage("Installing Listen Smartcard driver");
                // The installer is looked up in a "smartcard" folder next to the running assembly.
                // Location is a file path; CodeBase would be a file:// URI.
                string path = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                // The installer path is not checked before launch; if the file is missing, Start
                // throws and the catch block shows the error box.
                path += @"\smartcard\dpinst.exe";
                Process p = new Process();
                // The shell launches the executable, and WaitForExit blocks the calling thread
                // until the installer closes. The exit code is not read, so true only means the
                // process started and ended.
                p.StartInfo.UseShellExecute = true;            
                p.StartInfo.FileName = path;
                try
                {
                    p.Start();
                    p.WaitForExit();
                }
                catch(Exception)
                {
                    Xceed.Wpf.Toolkit.MessageBox.Show("Unable to install smartcard driver", "Driver Install Failure", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
                finally
                {
                    // The finally block runs on both the success return and the false return from
                    // the catch, so the Process is always disposed.
                    p.Dispose();
                }
                return true;
            }
            return false;
        }

        static Version GetPriorVersionNumber()
        {
            string path = System.Windows.Forms.Application.LocalUserAppDataPath;
            int length = path.LastIndexOf(@"\");
            path = path.Remove(length);

            iDSPLog.WriteLine("Finding Installed iDSP Versions:");
            IEnumerable<string> directories = Directory.EnumerateDirectories(path, "*.*", SearchOption.TopDirectoryOnly);

            int countPriorVersions = directories.Count();
            if (countPriorVersions == 0)
            {
                iDSPLog.WriteLine("ERROR NO versions at all on Disk!");
                return new Version("0.0.0.0");          // Indication that there is no prior version on the disk
            }
            else if (countPriorVersions == 1 && (directories.ElementAt(0).Contains(Assembly.GetExecutingAssembly().GetName().Version.ToString())))
            {
                // A single folder whose path contains the current version text makes this method
                // return the current version itself, not an older one.
                iDSPLog.WriteLine("No Older versions .. Only Current Version on the disk!");
                return Assembly.GetExecutingAssembly().GetName().Version;
            }

            Collection<Version> allFoundVersions = new Collection<Version>();
            foreach (string dir in directories)
            {
                System.Console.Out.WriteLine(System.IO.Path.GetFileName(dir));
                // Every folder name is fed to the Version constructor, so a folder named anything
                // other than a version throws and the exception leaves this method.
                allFoundVersions.Add(new Version(Path.GetFileName(dir)));
            }

            Version high = new Version("0.0.0.0");
            for (int n = 0; n < countPriorVersions; n++)
            {
                if (allFoundVersions[n] > high && allFoundVersions[n] != Assembly.GetExecutingAssembly().GetName().Version)
                    high = allFoundVersions[n];
            }
            iDSPLog.WriteLine("PRIOR VERSION'S APPDATA PATH: " + path + @"\" + high.ToString());
            return high;
        }

        /// <summary>
        /// Best-effort cross-isolation user.config migration.
        ///
        /// Each new install opens its own per-version user.config, with every setting at
        /// its .settings default, so previously-set UI values would be lost.
        ///
        /// Algorithm:
        ///   1. Note the user.config path the configuration system opens for this process
        ///   2. Walk the per-user LocalApplicationData and ApplicationData isolation trees
        ///      for &lt;exe&gt;_Url_*\&lt;version&gt;\user.config files older than the current version
        ///   3. Pick the highest-versioned (then newest) file other than our own and parse it
        ///   4. For each setting name in the known user-facing list, if our current value is
        ///      empty or still the default, apply the prior value.
        ///
        /// On a pure first install nothing matches, and defaults stay in place.
        /// </summary>
        static void ImportSettingsFromAnyPriorIsolationTree()
        {
            // Gets the path of the user.config this process opens, only so that file can be
            // excluded. If the call fails, ownConfigPath stays null; the current version's own
            // file is still excluded by the version check below.
            string ownConfigPath = null;
            try
            {
                var our = System.Configuration.ConfigurationManager.OpenExeConfiguration(
                    System.Configuration.ConfigurationUserLevel.PerUserRoamingAndLocal);
                ownConfigPath = our?.FilePath;
            }
            catch (Exception) { /* fall through and try anyway */ }

            // Possible roots: LocalAppData, then AppData. Duplicate finds across roots are harmless.
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            List<string> candidateRoots = new List<string>();
            // Both roots are searched. A root that is empty or missing is skipped, so on a first
            // install the list may be empty and the method logs and returns.
            foreach (string root in new[] { localAppData, appData })
            {
                if (string.IsNullOrEmpty(root)) continue;
                string tree = Path.Combine(root, "EltaVia");
                if (Directory.Exists(tree)) candidateRoots.Add(tree);
            }

            // Directory names under the root are matched on these executable-name prefixes,
            // ignoring case, so trees for either executable name are searched.
            string[] iDSPExeTreeRoots = new[] { "TalteTra.exe_Url_", "ZalleRia.exe_Url_" };

            FileInfo bestFile = null;
            Version bestVersion = new Version(0, 0, 0, 0);
            Version currentVersion = NormalizeVersion(Assembly.GetExecutingAssembly().GetName().Version);

            foreach (string root in candidateRoots)
            {
                IEnumerable<string> treeDirs;
                try { treeDirs = Directory.EnumerateDirectories(root); }
                catch (Exception ex) { iDSPLog.WriteLine("Could not enumerate isolation root '" + root + "': " + ex.Message); continue; }

                foreach (string treeDir in treeDirs)
                {
                    string dirName = Path.GetFileName(treeDir);
                    bool isIDSPExeTree = false;
                    foreach (string prefix in iDSPExeTreeRoots)
                    {
                        if (dirName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) { isIDSPExeTree = true; break; }
                    }
                    if (!isIDSPExeTree) continue;

                    IEnumerable<string> versionDirs;
                    try { versionDirs = Directory.EnumerateDirectories(treeDir); }
                    catch (Exception) { continue; }

                    foreach (string versionDir in versionDirs)
                    {
                        Version v;
                        if (!Version.TryParse(Path.GetFileName(versionDir), out v)) continue;
                        v = NormalizeVersion(v);
                        // Only strictly older versions count. Folders for the current or newer
                        // versions are ignored even if their user.config is readable.
                        if (v >= currentVersion) continue;

                        string candidate = Path.Combine(versionDir, "user.config");
                        if (!File.Exists(candidate)) continue;

                        // Skip the one the config system actually opened for this process
                        // (case-insensitive path comparison).
                        if (!string.IsNullOrEmpty(ownConfigPath) &&
                            string.Equals(candidate, ownConfigPath, StringComparison.OrdinalIgnoreCase))
                            continue;

                        FileInfo fi = new FileInfo(candidate);
                        if (v > bestVersion || (v == bestVersion && (bestFile == null || fi.LastWriteTimeUtc > bestFile.LastWriteTimeUtc)))
                        {
                            bestVersion = v;
                            bestFile = fi;
                        }
                    }
                }
            }

            if (bestFile == null)
            {
                iDSPLog.WriteLine("No prior-version user.config found in any isolation tree.");
                return;
            }

            iDSPLog.WriteLine("Importing user-facing settings from prior user.config: " + bestFile.FullName + " (version " + bestVersion + ")");

            Dictionary<string, string> priorValues;
            try
            {
                // A parse failure ends the whole import and no setting is applied.
                priorValues = ParseUserConfigSettings(bestFile.FullName);
            }
            catch (Exception ex)
            {
                iDSPLog.WriteLine("Failed to parse '" + bestFile.FullName + "': " + ex.Message);
                return;
            }

            int applied = 0, skippedAlreadySet = 0;
            var settings = ZalleRia.Properties.Settings.Default;
            Type settingsType = settings.GetType();

            // Only names in CrossIsolationUserSettings are considered, so path settings and DBPath
            // are never taken from the prior user.config.
            foreach (string settingName in CrossIsolationUserSettings)
            {
                string priorValueStr;
                // A name missing from the prior file is skipped. A present but empty value arrives
                // as "", which is applied to a string setting and fails conversion for other
                // types.
                if (!priorValues.TryGetValue(settingName, out priorValueStr) || priorValueStr == null) continue;

                // The property is looked up by exact name on the settings class. A name with no
                // matching writable property is skipped without logging.
                PropertyInfo prop = settingsType.GetProperty(settingName);
                if (prop == null || !prop.CanWrite) continue;

                object currentValue = null;
                try { currentValue = prop.GetValue(settings, null); }
                catch (Exception) { continue; }

                // A value that already differs from its default, whether set by the user or by
                // Upgrade(), is kept. Only empty or default values are replaced.
                if (!IsDefaultOrEmpty(settings, settingName, currentValue))
                {
                    skippedAlreadySet++;
                    continue;
                }

                object newValue;
                if (!TryConvertSettingValue(prop.PropertyType, priorValueStr, out newValue))
                {
                    iDSPLog.WriteLine("  skip '" + settingName + "': could not convert '" + priorValueStr + "' to " + prop.PropertyType.Name);
                    continue;
                }

                try
                {
                    // Sets the value in memory only; nothing reaches disk until a caller calls
                    // Save().
                    prop.SetValue(settings, newValue, null);
                    applied++;
                    iDSPLog.WriteLine("  applied '" + settingName + "' = '" + priorValueStr + "'");
                }
                catch (Exception ex)
                {
                    iDSPLog.WriteLine("  failed to set '" + settingName + "': " + ex.Message);
                }
            }

            iDSPLog.WriteLine("Cross-isolation user.config import complete: applied=" + applied + ", skipped(already-set)=" + skippedAlreadySet);
            // The caller (ImportPriorVersionAppData_and_Config) saves the settings afterwards.
        }

        /// <summary>
        /// Plain XML parse of a user.config file, whose settings look like
        /// &lt;setting name="..." serializeAs="String"&gt;&lt;value&gt;...&lt;/value&gt;&lt;/setting&gt;.
        /// Returns name -> raw string value for every &lt;setting&gt; it finds.
        /// </summary>
        static Dictionary<string, string> ParseUserConfigSettings(string path)
        {
            // The ordinal comparer makes lookups case-sensitive, matching the exact property names
            // used by the import.
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.Ordinal);
            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            // With no resolver, Load does not fetch external references that the file may name.
            doc.XmlResolver = null;
            doc.Load(path);

            // The XPath matches setting elements at any depth under any userSettings element, so
            // every section merges into one dictionary. A repeated name keeps the last value read.
            System.Xml.XmlNodeList nodes = doc.SelectNodes("//userSettings//setting");
            if (nodes == null) return result;
            foreach (System.Xml.XmlNode node in nodes)
            {
                System.Xml.XmlAttribute nameAttr = node.Attributes?["name"];
                if (nameAttr == null) continue;
                string name = nameAttr.Value;
                // InnerText returns all text inside the value element, so only values stored as
                // plain strings arrive as intended.
                System.Xml.XmlNode valueNode = node.SelectSingleNode("value");
                string value = valueNode?.InnerText;
                // A setting without a value element is stored as "", so its name is still present
                // in the result.
                if (value == null) value = String.Empty;
                result[name] = value;
            }
            return result;
        }

        /// <summary>
        /// Returns true if the current value is null, an empty string, or equal to the
        /// property's DefaultSettingValueAttribute value; such a setting may be overwritten
        /// with the prior install's value.
        /// </summary>
        static bool IsDefaultOrEmpty(System.Configuration.ApplicationSettingsBase settings, string settingName, object current)
        {
            // Null and "" count as replaceable whatever the declared default is.
            if (current == null) return true;
            string s = current as string;
            if (s != null && s.Length == 0) return true;

            PropertyInfo prop = settings.GetType().GetProperty(settingName);
            if (prop == null) return false;

            var attrs = prop.GetCustomAttributes(typeof(System.Configuration.DefaultSettingValueAttribute), false);
            // A property without a DefaultSettingValue attribute is treated as already set and is
            // never overwritten.
            if (attrs.Length == 0) return false;

            string defaultStr = ((System.Configuration.DefaultSettingValueAttribute)attrs[0]).Value;
            object parsedDefault;
            if (!TryConvertSettingValue(prop.PropertyType, defaultStr, out parsedDefault)) return false;
            // Relies on the runtime type's Equals. Example: an int setting declared with default
            // "30" and currently 30 returns true, so the prior value is applied.
            return Equals(current, parsedDefault);
        }

        /// <summary>
        /// Converts a raw (invariant-culture) string from user.config into the runtime type
        /// of the target settings property (string/bool/int/long/double/float/DateTime/enum,
        /// otherwise via the type's TypeConverter); returns false if it cannot.
        /// </summary>
        static bool TryConvertSettingValue(Type targetType, string raw, out object value)
        {
            value = null;
            try
            {
                // Types are tested in this order. Any parse exception is caught below and turned
                // into a false return with value set to null.
                if (targetType == typeof(string)) { value = raw; return true; }
                // bool.Parse accepts "True" or "false" in any case, but not "1" or "0", so those
                // fail conversion.
                if (targetType == typeof(bool)) { value = bool.Parse(raw); return true; }
                if (targetType == typeof(int)) { value = int.Parse(raw, System.Globalization.CultureInfo.InvariantCulture); return true; }
                if (targetType == typeof(long)) { value = long.Parse(raw, System.Globalization.CultureInfo.InvariantCulture); return true; }
                if (targetType == typeof(double)) { value = double.Parse(raw, System.Globalization.CultureInfo.InvariantCulture); return true; }
                if (targetType == typeof(float)) { value = float.Parse(raw, System.Globalization.CultureInfo.InvariantCulture); return true; }
                // Parsing with the invariant culture matches how settings values are written,
                // whatever the machine's regional format.
                if (targetType == typeof(DateTime)) { value = DateTime.Parse(raw, System.Globalization.CultureInfo.InvariantCulture); return true; }
                // Enum names are matched ignoring case. A numeric string also parses, even if no
                // member has that value.
                if (targetType.IsEnum) { value = Enum.Parse(targetType, raw, true); return true; }

                // Last-resort: ask the registered TypeConverter.
                System.ComponentModel.TypeConverter tc = System.ComponentModel.TypeDescriptor.GetConverter(targetType);
                if (tc != null && tc.CanConvertFrom(typeof(string)))
                {
                    value = tc.ConvertFromInvariantString(raw);
                    return true;
                }
            }
            catch (Exception) { value = null; return false; }
            return false;
        }

        /// <summary>
        /// Entries must match the Settings property names exactly, because both the parsed
        /// dictionary and GetProperty compare case-sensitively.
        /// </summary>
        static readonly string[] CrossIsolationUserSettings = new[]
        {
            "PhotoIDImage", "VenueName", "CountryName", "CameraSrc", "AudioSrc",
            "PreviewSize", "RecsPerPage", "UseWebcam", "AutoCheckIn", "AutoSnap",
            "DateStringFormat", "ThemeName", "LoanDuration", "RTUpdateRate",
            "EnableNFC", "EnableLogFile", "bUseToolTips", "CheckForUpdatesOnStartup",
            "UseNetworkUpdates", "bAllowFirstName", "bAllowLastName", "bAllowAddr",
            "bAllowCity", "bAllowState", "bAllowZip", "bAllowID", "bAllowPhone",
            "bAllowPW", "bConfigOnly", "UIControlColor", "UIFontColor", "UIMainBkgColor",
            "UIBkgColor", "UIControlSelected", "UIGradientColor_A", "UIGradientColor_B",
            "UITextBoxFontColor", "UITextBoxBkgColor", "UIDBRowColorA", "UIDBRowColorB",
            "UIDBFontColorA", "UIDBFontColorB", "UIBorderColor", "BtnBorderColor",
            "InColor", "OutColor"
        };

        /// <summary>
        /// Runs the whole migration and always ends with the settings saved. In the first two
        /// branches a Save() failure propagates; in the last branch it is logged.
        /// </summary>
        public static void ImportPriorVersionAppData_and_Config()
        {
            // Capture the current paths and flags before Upgrade() pulls in the prior
            // version's values; they are restored afterwards.
            string firmwarePath  = ZalleRia.Properties.Settings.Default.FirmwarePath;
            string helpStepsPath = ZalleRia.Properties.Settings.Default.HelpStepsPath;
            string imagePath     = ZalleRia.Properties.Settings.Default.ImagePath;
            string setupsPath    = ZalleRia.Properties.Settings.Default.SetupsPath;
            string themesPath    = ZalleRia.Properties.Settings.Default.ThemesPath;
            string appUpdatePath = ZalleRia.Properties.Settings.Default.AppUpdatePath;
            bool freshInstall    = ZalleRia.Properties.Settings.Default.FreshInstall;

            int rtUpdateRate = ZalleRia.Properties.Settings.Default.RTUpdateRate;
            // Upgrade() copies setting values from the previous version that the configuration
            // system recorded, so DBPath and the paths may now name an older folder.
            ZalleRia.Properties.Settings.Default.Upgrade();

            if (ZalleRia.Properties.Settings.Default.DBPath.Contains(Assembly.GetExecutingAssembly().GetName().Version.ToString()))
            {
                // NO PRIOR VERSION FOUND ON DISK (under standard layout at import time).
                iDSPLog.WriteLine("No Prior versions on disk in standard layout; checking legacy-installer layout");

                // * Fallback #1: legacy-installer layout
                try
                {
                    // Each fallback has its own try, so a failing legacy import doesn't stop the
                    // settings import. The legacy import runs first, so DBPath is set before the
                    // settings are merged.
                    ImportFromLegacyInstallerLayout();
                }
                catch (Exception ex)
                {
                    iDSPLog.WriteLine("Legacy-installer import failed: " + ex.Message);
                }

                // * Fallback #2: Cross-isolation user.config copy
                try
                {
                    ImportSettingsFromAnyPriorIsolationTree();
                }
                catch (Exception ex)
                {
                    iDSPLog.WriteLine("Cross-isolation user.config import failed: " + ex.Message);
                }

                // Restores the paths saved before Upgrade() so they keep pointing at the current
                // install. On this branch RTUpdateRate and FreshInstall keep whatever Upgrade() or
                // the import left.
                ZalleRia.Properties.Settings.Default.FirmwarePath  = firmwarePath;
                ZalleRia.Properties.Settings.Default.HelpStepsPath  = helpStepsPath;
                ZalleRia.Properties.Settings.Default.ImagePath      = imagePath;
                ZalleRia.Properties.Settings.Default.SetupsPath     = setupsPath;
                ZalleRia.Properties.Settings.Default.ThemesPath     = themesPath;
                ZalleRia.Properties.Settings.Default.AppUpdatePath  = appUpdatePath;
                // The photo check runs before Save() so that its reset is persisted too.
                ResetMissingPhotoIDToDefault();
                ZalleRia.Properties.Settings.Default.Save();
                return;
            }

            // Check that the prior version's per-version data folder actually exists.
            string currentAppDataPath = System.Windows.Forms.Application.LocalUserAppDataPath;
            Version priorVersionOnDisk = GetPriorVersionNumber();
            string priorVersionDataPath = null;
            bool priorVersionDataExists = false;
            try
            {
                string appDataParent = Path.GetDirectoryName(currentAppDataPath);
                if (!string.IsNullOrEmpty(appDataParent) && priorVersionOnDisk != null)
                {
                    // The folder is named with every component of its version, as it was parsed.
                    priorVersionDataPath = Path.Combine(appDataParent, priorVersionOnDisk.ToString());
                    priorVersionDataExists = Directory.Exists(priorVersionDataPath);
                }
            }
            catch (Exception) { }

            if (!priorVersionDataExists)
            {
                iDSPLog.WriteLine("Prior version's per-version data folder is not present on disk (expected at '" + (priorVersionDataPath ?? "<unknown>") + "'); falling back to legacy-installer layout import.");
                try
                {
                    ImportFromLegacyInstallerLayout();
                }
                catch (Exception ex)
                {
                    iDSPLog.WriteLine("Legacy-installer import failed: " + ex.Message);
                }

                try
                {
                    ImportSettingsFromAnyPriorIsolationTree();
                }
                catch (Exception ex)
                {
                    iDSPLog.WriteLine("Cross-isolation user.config import failed: " + ex.Message);
                }

                ZalleRia.Properties.Settings.Default.FirmwarePath  = firmwarePath;
                ZalleRia.Properties.Settings.Default.HelpStepsPath  = helpStepsPath;
                ZalleRia.Properties.Settings.Default.ImagePath      = imagePath;
                ZalleRia.Properties.Settings.Default.SetupsPath     = setupsPath;
                ZalleRia.Properties.Settings.Default.ThemesPath     = themesPath;
                ZalleRia.Properties.Settings.Default.AppUpdatePath  = appUpdatePath;
                ResetMissingPhotoIDToDefault();
                ZalleRia.Properties.Settings.Default.Save();
                return;
            }

            iDSPLog.WriteLine("Importing user settings from prior iDSP version");
            App.splashScreen.AddMessage("Importing user settings from prior iDSP version");

            // Repeats the lookup above with the same folders, so it yields the same version.
            Version priorVersion = GetPriorVersionNumber();
            string path = System.Windows.Forms.Application.LocalUserAppDataPath;
            int length = path.LastIndexOf(@"\");
            // appDataParentPath is the folder that holds every per-version folder. A DBPath inside
            // it is treated as a default location.
            string appDataParentPath = path.Remove(length);

            // Database, Setups, Firmware, HelpSteps and Images copies never replace an existing
            // file; a clash throws and is logged. access.txt and internal.txt below are copied
            // with overwrite on.
            bool overwrite = false;

            // copy LCC.mdb if it exists
            string dbPathFileCopy = ZalleRia.Properties.Settings.Default.DBPath;
            string[] filePaths = new string[0];
            // A DBPath outside the per-version parent is a custom location and is left as it is.
            // Otherwise DBPath is moved to the current version's Database folder with the same
            // file name, and every file beside the old database is copied.
            if (!dbPathFileCopy.Contains(appDataParentPath))     // not in appdata so NOT default so copy
            {
                iDSPLog.WriteLine("Custom App Data Path.. Leaving it as the DB Path");
            }
            else
            {
                iDSPLog.WriteLine("Is an App Data Path, copy DB files to new app data path");
                ZalleRia.Properties.Settings.Default.DBPath = path + @"\Database\" + Path.GetFileName(dbPathFileCopy);
                try
                {
                    // If the old folder can't be listed, filePaths stays empty and only the new
                    // Database folder is created.
                    filePaths = Directory.GetFiles(Path.GetDirectoryName(dbPathFileCopy));
                }
                catch (System.SystemException)
                {
                    iDSPLog.WriteLine("Directory does not exist in ImportPriorVersionAppData");
                }
                Directory.CreateDirectory(path + @"\Database");
                for (int n = 0; n < filePaths.Count(); n++)
                {
                    string dest = path + @"\Database\" + Path.GetFileName(filePaths[n]);
                    try
                    {
                        File.Copy(filePaths[n], dest, overwrite);
                    }
                    catch (System.SystemException e)
                    {
                        iDSPLog.WriteLine("Database Files Copy Failed: " + e.Message);
                    }
                }
            }

            // Copy Setups Folder
            IEnumerable<string> directoryPaths = null;
            try
            {
                directoryPaths = Directory.EnumerateDirectories(ZalleRia.Properties.Settings.Default.SetupsPath, "*.*", SearchOption.TopDirectoryOnly);
            }
            catch (System.SystemException e)
            {
                iDSPLog.WriteLine("Enumerate Setups Folders Failed: " + e.Message);
            }

            if (directoryPaths != null)
            {
                foreach (string setupPath in directoryPaths)
                {
                    filePaths = Directory.GetFiles(setupPath);
                    for (int n = 0; n < filePaths.Count(); n++)
                    {
                        // If the file path doesn't contain the prior version text, dest equals the
                        // source. With overwrite off the copy then throws and is logged.
                        string dest = filePaths[n].Replace(priorVersion.ToString(), Assembly.GetExecutingAssembly().GetName().Version.ToString());
                        try
                        {
                            File.Copy(filePaths[n], dest, overwrite);
                        }
                        catch (System.SystemException e)
                        {
                            iDSPLog.WriteLine("Setup Files Copy Failed: " + e.Message);
                        }
                    }
                }
            }

            // Copy Firmware  Folder
            try
            {
                // GetDirectoryName drops the last path segment, so files are taken from the folder
                // holding the FirmwarePath entry; a value ending in \Firmware\ yields the Firmware
                // folder itself.
                filePaths = Directory.GetFiles(Path.GetDirectoryName(ZalleRia.Properties.Settings.Default.FirmwarePath));
            }
            catch (System.SystemException e)
            {
                iDSPLog.WriteLine("Firmware Files Copy Failed: " + e.Message);
                filePaths = new string[0];
            }
            // CreateDirectory does nothing when the folder already exists, so a rerun is allowed.
            Directory.CreateDirectory(path + @"\Firmware");
            for (int n = 0; n < filePaths.Count(); n++)
            {
                string dest = path + @"\Firmware\" + Path.GetFileName(filePaths[n]);
                try
                {
                    File.Copy(filePaths[n], dest, overwrite);
                }
                catch (System.SystemException e)
                {
                    iDSPLog.WriteLine("Firmware Files Copy Failed: " + e.Message);
                }
            }

            // Copy HelpSteps Folder
            try
            {
                // HelpStepsPath is resolved the same way as FirmwarePath: files come from the
                // folder named by the path without its last segment.
                filePaths = Directory.GetFiles(Path.GetDirectoryName(ZalleRia.Properties.Settings.Default.HelpStepsPath));
            }
            catch (System.SystemException e)
            {
                iDSPLog.WriteLine("Access Help Steps Folder Failed: " + e.Message);
                filePaths = new string[0];
            }
            Directory.CreateDirectory(path + @"\HelpSteps");
            for (int n = 0; n < filePaths.Count(); n++)
            {
                string dest = path + @"\HelpSteps\" + Path.GetFileName(filePaths[n]);
                try
                {
                    File.Copy(filePaths[n], dest, overwrite);
                }
                catch (System.SystemException e)
                {
                    iDSPLog.WriteLine("Help Steps Files Copy Failed: " + e.Message);
                }
            }

            // Copy Image  Folder
            try
            {
                // ImagePath is resolved the same way, and its files go to the current Images
                // folder.
                filePaths = Directory.GetFiles(Path.GetDirectoryName(ZalleRia.Properties.Settings.Default.ImagePath));
            }
            catch (System.SystemException e)
            {
                iDSPLog.WriteLine("Access Image Folder Failed: " + e.Message);
                filePaths = new string[0];
            }
            Directory.CreateDirectory(path + @"\Images");
            for (int n = 0; n < filePaths.Count(); n++)
            {
                string dest = path + @"\Images\" + Path.GetFileName(filePaths[n]);
                try
                {
                    File.Copy(filePaths[n], dest, overwrite);
                }
                catch (System.SystemException e)
                {
                    iDSPLog.WriteLine("Image Files Copy Failed: " + e.Message);
                }
            }

            // Copy iDSPAccess File
            string newaccessFilePath = path + @"\access.txt";
            // Recomputes the same per-version parent as appDataParentPath, then addresses the
            // prior version's folder directly by name.
            length = path.LastIndexOf(@"\");
            string old_ver_root = path.Remove(length);
            string oldaccessFilePath = old_ver_root + @"\" + priorVersion.ToString() + @"\access.txt";
            try
            {
                // Overwrite is on, so the prior access.txt replaces any copy already present in
                // the current folder.
                File.Copy(oldaccessFilePath, newaccessFilePath, true);
            }
            catch (System.SystemException e)
            {
                iDSPLog.WriteLine("access.txt File Copy Failed: " + e.Message);
            }

            // Copy internal.txt File
            string newInternalFilePath = path + @"\iDSPUpdates\internal.txt";
            length = path.LastIndexOf(@"\");
            old_ver_root = path.Remove(length);
            string oldInternalFilePath = old_ver_root + @"\" + priorVersion.ToString() + @"\iDSPUpdates\internal.txt";
            try
            {
                // Overwrite is on. If the current iDSPUpdates folder doesn't exist yet, the copy
                // throws and is logged.
                File.Copy(oldInternalFilePath, newInternalFilePath, true);
            }
            catch (System.SystemException e)
            {
                iDSPLog.WriteLine("internal.txt File Copy Failed or not found: " + e.Message);
            }

            // Restores the saved paths, RTUpdateRate and FreshInstall, and forces EnableNFC and
            // EnableLogFile off. The isolation-tree import below can still set those fields when
            // the values they hold match their defaults.
            ZalleRia.Properties.Settings.Default.FirmwarePath  = firmwarePath;
            ZalleRia.Properties.Settings.Default.HelpStepsPath  = helpStepsPath;
            ZalleRia.Properties.Settings.Default.ImagePath      = imagePath;
            ZalleRia.Properties.Settings.Default.SetupsPath     = setupsPath;
            ZalleRia.Properties.Settings.Default.ThemesPath     = themesPath;
            ZalleRia.Properties.Settings.Default.AppUpdatePath  = appUpdatePath;
            ZalleRia.Properties.Settings.Default.RTUpdateRate   = rtUpdateRate;
            ZalleRia.Properties.Settings.Default.EnableNFC      = false;
            ZalleRia.Properties.Settings.Default.EnableLogFile  = false;
            ZalleRia.Properties.Settings.Default.FreshInstall   = freshInstall;

            // Fallback #1: legacy-installer layout
            try
            {
                // The legacy import runs even after a standard migration. It returns early without
                // a legacy root, and it keeps the destination database when that file differs from
                // the legacy one.
                ImportFromLegacyInstallerLayout();
            }
            catch (Exception ex)
            {
                iDSPLog.WriteLine("Legacy-installer import failed: " + ex.Message);
            }

            // Fallback #2: Cross-isolation user.config copy
            try 
            {
                ImportSettingsFromAnyPriorIsolationTree();
            }
            catch (Exception ex)
            {
                iDSPLog.WriteLine("Cross-isolation user.config import failed: " + ex.Message);
            }

            // Runs after both imports so it checks the final PhotoIDImage against the restored
            // ImagePath.
            ResetMissingPhotoIDToDefault();
            try
            {
                ZalleRia.Properties.Settings.Default.Save();
            }
            catch (Exception ex)
            {
                iDSPLog.WriteLine("Settings.Save() at end of migration failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Treats undefined version components (-1) as 0 so that 2-, 3- and 4-component
        /// folder names compare consistently.
        /// </summary>
        static Version NormalizeVersion(Version v)
        {
            // null passes straight through; otherwise the result always has four components.
            if (v == null) return null;
            int major = v.Major < 0 ? 0 : v.Major;
            int minor = v.Minor < 0 ? 0 : v.Minor;
            int build = v.Build < 0 ? 0 : v.Build;
            int revision = v.Revision < 0 ? 0 : v.Revision;
            return new Version(major, minor, build, revision);
        }
        /// <summary>
        /// Returns a string with the Friendly Name of the current OS that is running the application.
        /// </summary>
        /// <returns></returns>
        public static string GetOSFriendlyName()
        {
            // Asks WMI for the Caption of Win32_OperatingSystem and keeps only the first result.
            // It returns "" if the query yields no objects.
            string result = string.Empty;
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem"))
            using (ManagementObjectCollection osList = searcher.Get())
            foreach (ManagementObject os in osList)
            {
                // The loop breaks after the first object. InstallSmartCardDriver only searches
                // this text for "Windows 7".
                result = os["Caption"].ToString();
                break;
            }
            return result;
        }
    }
}
