using System.Diagnostics;
using System.IO;

namespace RotateWaypointsPlugin1.Tests
{
    /// <summary>Runs one of the built programs under Mono, as a user starts it.</summary>
    internal static class TestProcess
    {
        internal static string OutputDirectory
        {
            get { return Path.GetDirectoryName(new System.Uri(typeof(TestProcess).Assembly.CodeBase).LocalPath); }
        }

        internal static int Run(string exe, string arguments, string dataHome, int timeoutMs = 60000)
        {
            var info = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            if (dataHome != null)
                info.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
            using (Process p = Process.Start(info))
            {
                p.StandardOutput.ReadToEnd();
                p.StandardError.ReadToEnd();
                if (!p.WaitForExit(timeoutMs))
                {
                    p.Kill();
                    return -1;
                }
                return p.ExitCode;
            }
        }

        internal static string NewTempDirectory()
        {
            string dir = Path.Combine(Path.GetTempPath(), "rwp-tests-" + Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
