using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ZentaTia.Protect;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// Server notices (job L7): fetched from the licence server in the background a little
    /// after start, every 30 minutes and soon after a sign-in, and each notice not seen before is
    /// shown once in SaAnnouncementForm on the owner's UI thread. Seen ids are kept in
    /// %LOCALAPPDATA%\RotateWaypointsPlugin1\announcements_seen.txt. A refusal shows nothing.
    /// </summary>
    internal static class SaAnnouncementClient
    {
        private const string AnnouncementsPath = "/api/announcements/latest";
        private static readonly TimeSpan FirstCheckDelay = TimeSpan.FromSeconds(15);
        private static readonly TimeSpan CheckPeriod = TimeSpan.FromMinutes(30);
        private static int _started;
        private static int _checking;
        private static Form _owner;
        private static System.Threading.Timer _timer;

        internal static void Start(Form owner)
        {
            if (Interlocked.CompareExchange(ref _started, 1, 0) != 0) return;
            _owner = owner;
            _timer = new System.Threading.Timer(delegate { CheckFireAndForget(); }, null, FirstCheckDelay, CheckPeriod);
        }

        internal static void NotifySessionAvailable()
        {
            System.Threading.Timer timer = _timer;
            if (timer != null) timer.Change(TimeSpan.FromSeconds(3), CheckPeriod);
        }

        private static void CheckFireAndForget()
        {
            if (Interlocked.CompareExchange(ref _checking, 1, 0) != 0) return;
            Task.Run(async () =>
            {
                try { await CheckAsync().ConfigureAwait(false); }
                catch (Exception ex) { SaBinaryBlackBoxLog.RecordException("Announcement", "Check.Exception", ex); }
                finally { Interlocked.Exchange(ref _checking, 0); }
            });
        }

        internal static async Task<int> CheckAsync()
        {
            string token;
            QuantumAuthState.TryGetCachedSession(out token, out _);
            SaAuthTransport.Result response = await SaLicenseClient.PostAsync(AnnouncementsPath, new Dictionary<string, object>
            {
                { "pluginVersion", SaClientBuildInfo.ProductVersion }, { "deviceHash", SaLicenseClient.GetRequestDeviceOrEmpty() }
            }, token).ConfigureAwait(false);
            SaBinaryBlackBoxLog.Record("Announcement", "Fetch.Result", response.IsSuccessStatusCode ? SaBinaryBlackBoxLog.Level.Info : SaBinaryBlackBoxLog.Level.Warn, "status", response.StatusCode);
            if (!response.IsSuccessStatusCode) return 0;

            object[] items = null;
            Dictionary<string, object> map = SaLicenseClient.TryParse(response.Body);
            object raw;
            if (map != null && map.TryGetValue("announcements", out raw)) items = raw as object[];
            if (items == null) return 0;
            HashSet<string> seen = LoadSeen();
            int shown = 0;
            foreach (object item in items)
            {
                Dictionary<string, object> a = item as Dictionary<string, object>;
                string id = SaLicenseVerifier.GetString(a, "id");
                if (a == null || string.IsNullOrWhiteSpace(id) || seen.Contains(id)) continue;
                if (!Show(id, SaLicenseVerifier.GetString(a, "title"), SaLicenseVerifier.GetString(a, "content"),
                    SaLicenseVerifier.GetString(a, "severity"), SaLicenseVerifier.GetString(a, "publishedAtUtc"))) continue;
                shown++;
            }
            return shown;
        }

        /// <summary>
        /// Queues the notice on the owner's UI thread; false when there is no owner window to show
        /// it on. The id is saved as seen only once the notice is on screen, so one not shown is
        /// offered again by a later check.
        /// </summary>
        private static bool Show(string id, string title, string content, string severity, string publishedAtUtc)
        {
            Form owner = _owner;
            Action show = delegate
            {
                using (SaAnnouncementForm form = new SaAnnouncementForm(title, content, severity, publishedAtUtc))
                {
                    form.Shown += delegate
                    {
                        HashSet<string> seen = LoadSeen();
                        seen.Add(id);
                        SaveSeen(seen);
                    };
                    if (owner != null && !owner.IsDisposed) form.ShowDialog(owner);
                    else form.ShowDialog();
                }
            };
            if (owner == null || owner.IsDisposed || !owner.IsHandleCreated) return false;
            owner.BeginInvoke(show);
            return true;
        }

        private static string SeenPath
        {
            get
            {
                string root;
                try { root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); }
                catch { root = null; }
                if (string.IsNullOrWhiteSpace(root)) root = AppDomain.CurrentDomain.BaseDirectory;
                return Path.Combine(root, "RotateWaypointsPlugin1", "announcements_seen.txt");
            }
        }

        private static HashSet<string> LoadSeen()
        {
            try
            {
                if (File.Exists(SeenPath)) return new HashSet<string>(File.ReadAllLines(SeenPath, Encoding.UTF8), StringComparer.Ordinal);
            }
            catch { }
            return new HashSet<string>(StringComparer.Ordinal);
        }

        private static void SaveSeen(HashSet<string> seen)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SeenPath));
                File.WriteAllLines(SeenPath, seen, Encoding.UTF8);
            }
            catch { }
        }
    }
}
