using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace RotateWaypointsPlugin1.Tests
{
    /// <summary>Licence and black-box tests share process-wide state, so they run one at a time.</summary>
    [CollectionDefinition("Licence")]
    public class LicenceCollection { }

    /// <summary>
    /// Points the plug-in's settings at this machine before any licence code runs: the server
    /// base and the update manifest at a loopback port (a closed one until a stand-in is started),
    /// plain HTTP allowed to loopback only, and the per-user data folders in a temporary directory.
    /// </summary>
    internal static class LoopbackSettings
    {
        internal static readonly string DataHome = TestProcess.NewTempDirectory();

        static LoopbackSettings()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
            Environment.SetEnvironmentVariable("SA_AUTH_ALLOW_INSECURE_LOCAL", "1");
            Environment.SetEnvironmentVariable("SA_BLACKBOX_ALLOW_INSECURE_LOCAL", "1");
            Environment.SetEnvironmentVariable("SA_PLUGIN_UPDATE_ALLOW_INSECURE_LOCAL", "1");
            PointAt(FreePort());
        }

        /// <summary>The licence server and the update manifest, both at the loopback port.</summary>
        internal static void PointAt(int port)
        {
            Environment.SetEnvironmentVariable("SA_SERVER_BASE_URL", "http://127.0.0.1:" + port.ToString());
            Environment.SetEnvironmentVariable("MP_PLUGIN_UPDATE_INFO_URL", "http://127.0.0.1:" + port.ToString() + "/downloads/installer/latest.json");
        }

        internal static void Ensure() { }

        internal static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }

    /// <summary>The licence-server stand-in (stubs/LicenseServer) on a free loopback port.</summary>
    internal sealed class LicenceServerStandIn : IDisposable
    {
        private readonly Process _process;
        private readonly List<string> _lines = new List<string>();

        internal LicenceServerStandIn(string mode = "unauthorized")
        {
            LoopbackSettings.Ensure();
            int port = LoopbackSettings.FreePort();
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + Path.Combine(TestProcess.OutputDirectory, "LicenseServer.exe") + "\" " + port + " " + mode)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            _process = Process.Start(info);
            ManualResetEventSlim ready = new ManualResetEventSlim();
            _process.OutputDataReceived += (s, e) =>
            {
                if (e.Data == null) return;
                lock (_lines) _lines.Add(e.Data);
                if (e.Data.StartsWith("listening", StringComparison.Ordinal)) ready.Set();
            };
            _process.BeginOutputReadLine();
            Assert.True(ready.Wait(30000), "stand-in did not start");
            LoopbackSettings.PointAt(port);
        }

        internal List<string> Requests
        {
            get { lock (_lines) return _lines.FindAll(l => !l.StartsWith("listening", StringComparison.Ordinal)); }
        }

        public void Dispose()
        {
            try { _process.Kill(); } catch { }
            _process.Dispose();
        }
    }

    /// <summary>Closes every form that opens, from any thread, and remembers its type and title.</summary>
    internal sealed class DialogDismisser : IDisposable
    {
        private readonly Thread _thread;
        private readonly Func<Form, bool> _keep;
        private volatile bool _stop;
        internal readonly List<string> Seen = new List<string>();

        internal DialogDismisser(Func<Form, bool> keep = null)
        {
            _keep = keep ?? (f => false);
            _thread = new Thread(Loop) { IsBackground = true };
            _thread.Start();
        }

        private void Loop()
        {
            while (!_stop)
            {
                try
                {
                    List<Form> forms = new List<Form>();
                    foreach (Form f in Application.OpenForms) forms.Add(f);
                    foreach (Form f in forms)
                    {
                        if (f.IsDisposed || !f.IsHandleCreated || !f.Visible || _keep(f)) continue;
                        string name = f.GetType().Name + ":" + f.Text;
                        lock (Seen) if (!Seen.Contains(name)) Seen.Add(name);
                        f.BeginInvoke(new Action(f.Close));
                    }
                }
                catch { }
                Thread.Sleep(150);
            }
        }

        public void Dispose()
        {
            _stop = true;
            _thread.Join(2000);
        }
    }

    internal static class UiThread
    {
        // One thread for all UI work, as in the host: Mono's WinForms posts async continuations to
        // the first thread that created controls.
        private static readonly System.Collections.Concurrent.BlockingCollection<Action> Work = new System.Collections.Concurrent.BlockingCollection<Action>();
        private static readonly Thread Thread = StartThread();

        private static Thread StartThread()
        {
            Thread t = new Thread(() => { foreach (Action a in Work.GetConsumingEnumerable()) a(); });
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
            return t;
        }

        /// <summary>Runs the action on the shared UI thread and waits for it.</summary>
        internal static void Run(Action action, int timeoutMs = 60000)
        {
            Exception failure = null;
            ManualResetEventSlim done = new ManualResetEventSlim();
            Work.Add(() => { try { action(); } catch (Exception ex) { failure = ex; } finally { done.Set(); } });
            Assert.True(done.Wait(timeoutMs), "UI work timed out");
            if (failure != null) throw new Exception("UI work failed", failure);
        }

        internal static bool PumpUntil(Func<bool> condition, int timeoutMs)
        {
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                Application.DoEvents();
                if (condition()) return true;
                Thread.Sleep(20);
            }
            return condition();
        }
    }
}
