/*
 * Stores two separate integer decimal-count preferences, each in its own text file under the local
 * application data folder, and reads them back. The public load and save pairs delegate to the
 * shared Load and Save methods. These use one lock around file access, clamp values to 0–100, use
 * invariant-culture text and swallow every exception. Load falls back to 13 when no value can be
 * read, and Save silently does nothing on failure.
 */
using System;
using System.IO;

namespace RotateWaypointsPlugin1
{
    internal static class PrecisionPreferenceStore
    {
        /// <summary>
        /// Returned whenever no usable stored value exists: no folder, no file, unparsable text or
        /// any exception while reading.
        /// </summary>
        public const int DefaultDecimals = 13;

        /// <summary>
        /// A single lock guards both files, so within this process a read and a write never
        /// overlap.
        /// </summary>
        private static readonly object Sync = new object();
        private const string CoordinateConversionFileName = "coordinate-conversion-decimals.txt";
        private const string WaypointShiftFileName = "waypoint-shift-decimals.txt";

        public static int LoadCoordinateConversionDecimals()
        {
            return Load(CoordinateConversionFileName);
        }

        public static void SaveCoordinateConversionDecimals(int decimals)
        {
            Save(CoordinateConversionFileName, decimals);
        }

        public static int LoadWaypointShiftDecimals()
        {
            return Load(WaypointShiftFileName);
        }

        public static void SaveWaypointShiftDecimals(int decimals)
        {
            Save(WaypointShiftFileName, decimals);
        }

        private static int Load(string fileName)
        {
            try
            {
                lock (Sync)
                {
                    string path = GetPath(fileName);

                    if (string.IsNullOrEmpty(path) || !File.Exists(path))
                    {
                        return DefaultDecimals;
                    }

                    int parsed;
                    // The text is trimmed before parsing. Text such as "12.5", or a number beyond
                    // int range, fails parsing and gives the default.
                    if (!int.TryParse(File.ReadAllText(path).Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out parsed))
                    {
                        return DefaultDecimals;
                    }

                    // Stored values outside the range are pulled back, so "250" loads as 100 and
                    // "-3" loads as 0.
                    return Clamp(parsed);
                }
            }
            catch
            {
                return DefaultDecimals;
            }
        }

        private static void Save(string fileName, int decimals)
        {
            try
            {
                lock (Sync)
                {
                    string path = GetPath(fileName);

                    if (string.IsNullOrEmpty(path))
                    {
                        return;
                    }

                    string directory = Path.GetDirectoryName(path);

                    if (!string.IsNullOrEmpty(directory))
                    {
                        // The nested folders may not exist yet on the first save, and writing the
                        // file would throw without them.
                        Directory.CreateDirectory(directory);
                    }

                    // The value is clamped before writing, so saving 150 writes "100".
                    File.WriteAllText(path, Clamp(decimals).ToString(System.Globalization.CultureInfo.InvariantCulture));
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Bounds both loaded and saved values to the inclusive range 0 to 100.
        /// </summary>
        private static int Clamp(int value)
        {
            if (value < 0)
            {
                return 0;
            }

            if (value > 100)
            {
                return 100;
            }

            return value;
        }

        private static string GetPath(string fileName)
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            // An empty folder path gives null here, which makes Load return the default and Save
            // return without writing.
            if (string.IsNullOrWhiteSpace(appData))
            {
                return null;
            }

            return Path.Combine(
                appData,
                "MissionPlanner",
                "RotateWaypointsPlugin1",
                "PrecisionPreferences",
                fileName);
        }
    }
}
