/*
 * Stores the user's choice of Mission Planner folder as a small XML file under local application
 * data, or under the temp folder when that is unavailable. It also supplies the version and path
 * helpers that MpCompatibilityRuntime checks against. TryDetectMissionPlanner builds a selection
 * from a chosen folder, Save writes it, TryLoad reads it back and Clear deletes it. Versions are
 * compared by their first three numbers after suffixes are cut off. Folders are compared as full
 * paths with trailing separators removed, ignoring case. Loading, saving and detection report
 * failure through a false result and a reason message instead of throwing.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml.Linq;

namespace RotateWaypointsPlugin1
{
    internal static class MpHostSelectionStore
    {
        internal const string BaselineVersion = "1.3.77";
        internal const string CurrentCertifiedVersion = "1.3.83";
        internal const string SelectorExeName = "RWPG.MPVersionSelector.exe";

        internal static string ConfigDirectory
        {
            get
            {
                string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrWhiteSpace(root))
                    root = Path.GetTempPath();
                // The folder is fixed, so every host copy on the account shares one selection
                // file.
                return Path.Combine(root, "RalriTro", "MissionPlanner", "Compatibility");
            }
        }

        internal static string ConfigPath
        {
            get { return Path.Combine(ConfigDirectory, "mp-host-selection.xml"); }
        }

        internal static bool IsBaselineVersion(string version)
        {
            return VersionEquals(version, BaselineVersion);
        }

        internal static bool IsCurrentCertifiedVersion(string version)
        {
            return VersionEquals(version, CurrentCertifiedVersion);
        }

        internal static bool VersionEquals(string value, string expected)
        {
            if (string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(expected))
                return false;

            Version left;
            Version right;
            if (Version.TryParse(NormalizeVersion(value), out left) &&
                Version.TryParse(NormalizeVersion(expected), out right))
            {
                return left.Major == right.Major &&
                       left.Minor == right.Minor &&
                       left.Build == right.Build;
            }

            return string.Equals(NormalizeVersion(value), NormalizeVersion(expected),
                StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Everything from the first space, '+' or '-' is dropped, in that order, so
        /// "1.3.83-beta+abc" becomes "1.3.83". A character at position 0 is kept, because the cut
        /// needs an index above zero.
        /// </summary>
        internal static string NormalizeVersion(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;
            string v = value.Trim();
            int cut = v.IndexOf(' ');
            if (cut > 0) v = v.Substring(0, cut);
            cut = v.IndexOf('+');
            if (cut > 0) v = v.Substring(0, cut);
            cut = v.IndexOf('-');
            if (cut > 0) v = v.Substring(0, cut);
            return v.Trim();
        }

        /// <summary>
        /// Only checks that MissionPlanner.exe exists in the folder; an unreadable version is
        /// recorded as "未知", which the runtime then skips when comparing versions.
        /// </summary>
        internal static bool TryDetectMissionPlanner(string directory, out MpHostSelection selection, out string reason)
        {
            selection = null;
            reason = null;

            try
            {
                if (string.IsNullOrWhiteSpace(directory))
                {
                    reason = "请选择 Mission Planner 主程序所在目录。";
                    return false;
                }

                string fullDir = Path.GetFullPath(directory.Trim());
                string exe = Path.Combine(fullDir, "MissionPlanner.exe");
                if (!File.Exists(exe))
                {
                    reason = "这个文件夹里没有 MissionPlanner.exe，请重新选择。";
                    return false;
                }

                // The folder is stored with trailing separators removed, so it compares equal to
                // the running folder in SameDirectory.
                string version = DetectVersion(exe);
                if (string.IsNullOrWhiteSpace(version))
                    version = "未知";

                selection = new MpHostSelection
                {
                    MissionPlannerDirectory = TrimDirectorySeparator(fullDir),
                    MissionPlannerExePath = exe,
                    MissionPlannerVersion = version,
                    SavedUtc = DateTime.UtcNow
                };
                return true;
            }
            catch (Exception ex)
            {
                reason = "读取 Mission Planner 信息失败：" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// ProductVersion is tried first, then FileVersion, both normalized. The assembly version
        /// comes last and is returned unnormalized with all four parts. An empty string means the
        /// file is missing or nothing could be read.
        /// </summary>
        internal static string DetectVersion(string missionPlannerExe)
        {
            if (string.IsNullOrWhiteSpace(missionPlannerExe) || !File.Exists(missionPlannerExe))
                return string.Empty;

            try
            {
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(missionPlannerExe);
                string v = NormalizeVersion(info.ProductVersion);
                if (!string.IsNullOrWhiteSpace(v))
                    return v;
                v = NormalizeVersion(info.FileVersion);
                if (!string.IsNullOrWhiteSpace(v))
                    return v;
            }
            catch { }

            try
            {
                AssemblyName an = AssemblyName.GetAssemblyName(missionPlannerExe);
                if (an != null && an.Version != null)
                    return an.Version.ToString();
            }
            catch { }

            return string.Empty;
        }

        /// <summary>
        /// The root element must be MissionPlannerHost and Directory must be present. The schema
        /// attribute is not checked. A missing ExePath defaults to MissionPlanner.exe in the
        /// directory.
        /// </summary>
        internal static bool TryLoad(out MpHostSelection selection, out string reason)
        {
            selection = null;
            reason = null;

            try
            {
                string path = ConfigPath;
                if (!File.Exists(path))
                {
                    reason = "尚未保存 Mission Planner 版本设置。";
                    return false;
                }

                XDocument doc = XDocument.Load(path, LoadOptions.None);
                XElement root = doc.Root;
                if (root == null || !string.Equals(root.Name.LocalName, "MissionPlannerHost", StringComparison.Ordinal))
                {
                    reason = "版本设置文件格式不正确。";
                    return false;
                }

                string directory = Read(root, "Directory");
                string version = Read(root, "Version");
                string exe = Read(root, "ExePath");
                string savedUtc = Read(root, "SavedUtc");

                if (string.IsNullOrWhiteSpace(directory))
                {
                    reason = "版本设置里没有 Mission Planner 路径。";
                    return false;
                }

                if (string.IsNullOrWhiteSpace(exe))
                    exe = Path.Combine(directory, "MissionPlanner.exe");

                DateTime saved;
                // An unparsable save time becomes DateTime.MinValue instead of failing the load.
                if (!DateTime.TryParse(savedUtc, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out saved))
                    saved = DateTime.MinValue;

                selection = new MpHostSelection
                {
                    MissionPlannerDirectory = TrimDirectorySeparator(Path.GetFullPath(directory)),
                    MissionPlannerExePath = Path.GetFullPath(exe),
                    MissionPlannerVersion = NormalizeVersion(version),
                    SavedUtc = saved
                };
                return true;
            }
            catch (Exception ex)
            {
                reason = "读取版本设置失败：" + ex.Message;
                return false;
            }
        }

        internal static bool Save(MpHostSelection selection, out string reason)
        {
            reason = null;
            try
            {
                if (selection == null || string.IsNullOrWhiteSpace(selection.MissionPlannerDirectory))
                {
                    reason = "没有可保存的 Mission Planner 路径。";
                    return false;
                }

                Directory.CreateDirectory(ConfigDirectory);
                // The document is written to a uniquely named temporary file first. The real file
                // is then replaced or moved into place, so a reader never sees a partly written
                // file.
                string tempPath = ConfigPath + ".tmp-" + Guid.NewGuid().ToString("N");
                string directory = TrimDirectorySeparator(Path.GetFullPath(selection.MissionPlannerDirectory));
                string exe = string.IsNullOrWhiteSpace(selection.MissionPlannerExePath)
                    ? Path.Combine(directory, "MissionPlanner.exe")
                    : Path.GetFullPath(selection.MissionPlannerExePath);
                string version = NormalizeVersion(selection.MissionPlannerVersion);
                DateTime savedUtc = DateTime.UtcNow;

                XDocument doc = new XDocument(
                    new XElement("MissionPlannerHost",
                        new XAttribute("schema", "1"),
                        new XElement("Directory", directory),
                        new XElement("ExePath", exe),
                        new XElement("Version", version),
                        new XElement("SavedUtc", savedUtc.ToString("o", CultureInfo.InvariantCulture))));

                doc.Save(tempPath, SaveOptions.DisableFormatting);

                if (File.Exists(ConfigPath))
                    File.Replace(tempPath, ConfigPath, null, true);
                else
                    File.Move(tempPath, ConfigPath);

                // The normalized values and the save time are written back, so the caller's object
                // matches what was stored.
                selection.MissionPlannerDirectory = directory;
                selection.MissionPlannerExePath = exe;
                selection.MissionPlannerVersion = version;
                selection.SavedUtc = savedUtc;
                return true;
            }
            catch (PlatformNotSupportedException)
            {
                // This fallback writes straight to the final path. It does not update the caller's
                // selection object, unlike the main path.
                try
                {
                    string directory = TrimDirectorySeparator(Path.GetFullPath(selection.MissionPlannerDirectory));
                    string exe = string.IsNullOrWhiteSpace(selection.MissionPlannerExePath)
                        ? Path.Combine(directory, "MissionPlanner.exe")
                        : Path.GetFullPath(selection.MissionPlannerExePath);
                    Directory.CreateDirectory(ConfigDirectory);
                    XDocument doc = new XDocument(
                        new XElement("MissionPlannerHost",
                            new XAttribute("schema", "1"),
                            new XElement("Directory", directory),
                            new XElement("ExePath", exe),
                            new XElement("Version", NormalizeVersion(selection.MissionPlannerVersion)),
                            new XElement("SavedUtc", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture))));
                    doc.Save(ConfigPath, SaveOptions.DisableFormatting);
                    return true;
                }
                catch (Exception ex)
                {
                    reason = "保存版本设置失败：" + ex.Message;
                    return false;
                }
            }
            catch (Exception ex)
            {
                reason = "保存版本设置失败：" + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Errors while deleting are ignored; afterwards TryLoad reports that no setting is saved.
        /// </summary>
        internal static void Clear()
        {
            try
            {
                if (File.Exists(ConfigPath))
                    File.Delete(ConfigPath);
            }
            catch { }
        }

        /// <summary>
        /// An empty side or a path that cannot be resolved counts as different. "C:\MP\" and
        /// "c:\mp" compare equal.
        /// </summary>
        internal static bool SameDirectory(string a, string b)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
                    return false;
                return string.Equals(
                    TrimDirectorySeparator(Path.GetFullPath(a)),
                    TrimDirectorySeparator(Path.GetFullPath(b)),
                    StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private static string Read(XElement root, string name)
        {
            XElement e = root.Element(name);
            // A missing element and an empty one both read as an empty string.
            return e == null ? string.Empty : (e.Value ?? string.Empty).Trim();
        }

        /// <summary>
        /// Only the platform's main separator is trimmed, and never past the root. "C:\MP\\"
        /// becomes "C:\MP", while "C:\" is left as is because it equals its own root.
        /// </summary>
        private static string TrimDirectorySeparator(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            string root = Path.GetPathRoot(value);
            while (value.Length > 1 &&
                   value.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) &&
                   !string.Equals(value, root, StringComparison.OrdinalIgnoreCase))
            {
                value = value.Substring(0, value.Length - 1);
            }
            return value;
        }
    }
}
