using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;
using ZentaTia.Protect;

namespace RotateWaypointsPlugin1.Tests
{
    [Collection("Licence")]
    public class LicenceTests
    {
        static LicenceTests() { LoopbackSettings.Ensure(); }

        private static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;

        private static void RemoveAuthorizationFiles()
        {
            foreach (string name in new[] { "sa.session.json", "sa.license.json", "sa_license_public.pem", "sa.onlineproof.json" })
            {
                string path = Path.Combine(BaseDir, name);
                if (File.Exists(path)) File.Delete(path);
            }
        }

        [Fact]
        public void GateRefusesWithoutALicence()
        {
            RemoveAuthorizationFiles();
            using (new LicenceServerStandIn())
            using (DialogDismisser dialogs = new DialogDismisser())
            {
                bool allowed = true;
                UiThread.Run(() => allowed = QuantumAccessGate.EnsureUnlockedOrPromptLogin(null));

                Assert.False(allowed);
                Assert.NotEqual(true, AppDomain.CurrentDomain.GetData("QUANTUM_FEATURES_UNLOCKED_AFTER_LOGIN") as bool?);
                Assert.False(QuantumRevocationGuard.TryFastBusinessAllowedNoPrompt());
                // Any dialog on the way was the plug-in's own sign-in prompt, and it is closed again.
                Assert.All(dialogs.Seen, d => Assert.StartsWith("QuantumLoginForm:", d));
                Assert.NotEqual(true, AppDomain.CurrentDomain.GetData("QUANTUM_LOGIN_PROMPT_OPEN_GLOBAL") as bool?);
            }
        }

        [Fact]
        public void SignInIsSentToTheStandInAndItsRefusalUnlocksNothing()
        {
            RemoveAuthorizationFiles();
            const string email = "pilot@example.com";
            using (LicenceServerStandIn server = new LicenceServerStandIn())
            using (new DialogDismisser(f => f is QuantumLoginForm))
            {
                string status = null;
                DialogResult result = DialogResult.None;
                UiThread.Run(() =>
                {
                    using (QuantumLoginForm form = new QuantumLoginForm())
                    {
                        form.Show();
                        form.Controls.Find("emailBox", true)[0].Text = email;
                        form.Controls.Find("passwordBox", true)[0].Text = "not-the-password";
                        ((Button)form.Controls.Find("loginButton", true)[0]).PerformClick();
                        Control label = form.Controls.Find("statusLabel", true)[0];
                        UiThread.PumpUntil(() => label.Text == "账号或密码错误。", 30000);
                        status = label.Text;
                        result = form.DialogResult;
                    }
                });

                Assert.Equal("账号或密码错误。", status);
                Assert.NotEqual(DialogResult.OK, result);
                Assert.Contains("POST /api/auth/login -> 401 email=" + email, server.Requests);
                Assert.False(QuantumAuthState.IsLoggedIn);
                Assert.False(File.Exists(QuantumAuthState.SessionPath));
                Assert.False(File.Exists(Path.Combine(BaseDir, "sa.license.json")));
                Assert.False(SaAuthorizationIntegrityGuard.EnsureAuthorizedForProtectedOperation(null, false));
            }
        }

        [Fact]
        public void AnnouncementsAreAskedOfTheServerAndARefusalShowsNone()
        {
            using (LicenceServerStandIn server = new LicenceServerStandIn())
            using (DialogDismisser dialogs = new DialogDismisser())
            {
                Task<int> shown = SaAnnouncementClient.CheckAsync();
                Assert.True(shown.Wait(30000));
                Assert.Equal(0, shown.Result);
                Assert.Contains("POST /api/announcements/latest -> 401", server.Requests);
                Assert.Empty(dialogs.Seen);
            }
        }

        [Fact]
        public void ANoticeNotShownIsOfferedAgainAndOneShownIsNot()
        {
            // A server that has one notice: the licence stand-in has none to give.
            int port = LoopbackSettings.FreePort();
            var listener = new System.Net.HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            Task.Run(() =>
            {
                byte[] body = Encoding.UTF8.GetBytes("{\"announcements\":[{\"id\":\"n1\",\"title\":\"维护通知\",\"content\":\"今晚维护\"}]}");
                while (listener.IsListening)
                    try { var c = listener.GetContext(); c.Response.OutputStream.Write(body, 0, body.Length); c.Response.Close(); } catch { }
            });
            FieldInfo owner = typeof(SaAnnouncementClient).GetField("_owner", BindingFlags.NonPublic | BindingFlags.Static);
            object savedOwner = owner.GetValue(null);
            string seenFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RotateWaypointsPlugin1", "announcements_seen.txt");
            Form main = null;
            LoopbackSettings.PointAt(port);
            try
            {
                using (DialogDismisser dialogs = new DialogDismisser(f => f == main))
                {
                    owner.SetValue(null, new Form()); // no handle: the notice cannot be shown
                    Assert.Equal(0, SaAnnouncementClient.CheckAsync().Result);
                    Assert.False(File.Exists(seenFile) && File.ReadAllText(seenFile).Contains("n1"));

                    UiThread.Run(() => { main = new Form(); main.Show(); });
                    owner.SetValue(null, main);
                    Assert.Equal(1, SaAnnouncementClient.CheckAsync().Result);
                    UiThread.Run(() => Assert.True(UiThread.PumpUntil(() => File.Exists(seenFile) && File.ReadAllText(seenFile).Contains("n1"), 20000)));
                    lock (dialogs.Seen) Assert.Contains(dialogs.Seen, n => n.StartsWith("SaAnnouncementForm:", StringComparison.Ordinal));
                    Assert.Equal(0, SaAnnouncementClient.CheckAsync().Result);
                }
            }
            finally
            {
                owner.SetValue(null, savedOwner);
                LoopbackSettings.PointAt(LoopbackSettings.FreePort());
                listener.Stop();
                if (main != null) UiThread.Run(main.Dispose);
            }
        }

        private static string Pkcs1Pem(RSAParameters key)
        {
            Func<byte[], byte[]> integer = v =>
            {
                List<byte> b = new List<byte>(v);
                if ((b[0] & 0x80) != 0) b.Insert(0, 0);
                return Der(0x02, b.ToArray());
            };
            List<byte> body = new List<byte>(integer(key.Modulus));
            body.AddRange(integer(key.Exponent));
            return "-----BEGIN RSA PUBLIC KEY-----\n" + Convert.ToBase64String(Der(0x30, body.ToArray())) + "\n-----END RSA PUBLIC KEY-----\n";
        }

        private static byte[] Der(byte tag, byte[] content)
        {
            List<byte> b = new List<byte> { tag };
            if (content.Length < 128) b.Add((byte)content.Length);
            else { b.Add(0x82); b.Add((byte)(content.Length >> 8)); b.Add((byte)content.Length); }
            b.AddRange(content);
            return b.ToArray();
        }

        [Fact]
        public void LicenceSignedByAKeyOtherThanThePinnedRootIsRejected()
        {
            RemoveAuthorizationFiles();
            const string device = "c3RhbmQtaW4tZGV2aWNlLWlkLTMyLWJ5dGVzLWxvbmc=";
            using (RSACryptoServiceProvider rogue = new RSACryptoServiceProvider(2048))
            {
                long exp = DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds();
                byte[] payload = Encoding.UTF8.GetBytes("{\"purpose\":\"RWPG-DURABLE-GRANT-V2\",\"uid\":\"u-1\",\"lid\":\"l-1\",\"device\":\"" + device +
                    "\",\"authorizationGeneration\":1,\"offlineGraceHours\":72,\"authProtocol\":2,\"exp\":" + exp + "}");
                byte[] sig = rogue.SignData(payload, CryptoConfig.MapNameToOID("SHA256"));
                File.WriteAllText(Path.Combine(BaseDir, "sa_license_public.pem"), Pkcs1Pem(rogue.ExportParameters(false)));
                File.WriteAllText(Path.Combine(BaseDir, "sa.license.json"),
                    "{\"payload\":\"" + Convert.ToBase64String(payload) + "\",\"sig\":\"" + Convert.ToBase64String(sig) + "\"}");
                try
                {
                    SaLicenseVerifier.LicenseInfo info;
                    string reason;
                    Assert.False(SaLicenseVerifier.TryVerifyLocalLicense(BaseDir, device, out info, out reason));
                    Assert.Null(info);
                    Assert.Contains("信任根", reason);
                    Assert.False(SaLicenseVerifier.TryVerifyLocalLicenseAllowExpiredForOffline(BaseDir, device, out info, out reason));
                    Assert.False(SaLicenseClient.EvaluateLocalOfflineLicense().Allowed);
                }
                finally
                {
                    RemoveAuthorizationFiles();
                }
            }
        }

        private static void ResetStatusThrottles()
        {
            foreach (string name in new[] { "_statusCheckBackoffUntilUtcTicks", "_lastStatusCheckAttemptUtcTicks", "_suspendUntilUtcTicks", "_lastOfflineProofProbeUtcTicks" })
                typeof(QuantumRevocationGuard).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, 0L);
        }

        private static List<string> RunStatusCheck(string mode)
        {
            using (LicenceServerStandIn server = new LicenceServerStandIn(mode))
            {
                ResetStatusThrottles();
                Task check = (Task)typeof(QuantumRevocationGuard).GetMethod("CheckNowAsync", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { true });
                Assert.True(check.Wait(60000), "status check did not finish");
                return server.Requests;
            }
        }

        [Fact]
        public void EachDeviceStatusRefusalTakesItsBranch()
        {
            RemoveAuthorizationFiles();
            using (new DialogDismisser())
            {
                try
                {
                    // A session as an earlier sign-in leaves it; the stand-in refuses it every time.
                    QuantumAuthState.SetLoggedIn("stand-in-session-token", "pilot@example.com");

                    // 401: login required, so the client tries to renew the licence, then stays locked.
                    List<string> requests = RunStatusCheck("unauthorized");
                    Assert.Contains("POST /api/device/status -> 401", requests);
                    Assert.Contains("POST /api/license/refresh-offline -> 401", requests);
                    Assert.Contains("POST /api/license/refresh -> 401", requests);
                    Assert.False(QuantumRevocationGuard.IsRevoked);

                    // allowed:false with a reason: a soft block, no renewal, the session kept.
                    requests = RunStatusCheck("soft");
                    Assert.Contains("POST /api/device/status -> 200", requests);
                    Assert.DoesNotContain(requests, r => r.Contains("/api/license/"));
                    Assert.False(QuantumRevocationGuard.IsRevoked);
                    Assert.Equal("stand-in-session-token", QuantumAuthState.Token);

                    // Hard revocation: locked, signed out, the server's message kept.
                    requests = RunStatusCheck("revoked");
                    Assert.Contains("POST /api/device/status -> 200", requests);
                    Assert.True(QuantumRevocationGuard.IsRevoked);
                    Assert.Contains("当前设备授权已被后台回收", QuantumRevocationGuard.LastMessage);
                    Assert.Equal(string.Empty, QuantumAuthState.Token);
                    Assert.False(QuantumRevocationGuard.TryFastBusinessAllowedNoPrompt());
                }
                finally
                {
                    QuantumAuthState.ClearMemoryOnly();
                    QuantumRevocationGuard.BeginLoginOrAuthorization();
                    QuantumRevocationGuard.EndLoginOrAuthorization(false);
                }
            }
        }
    }
}
