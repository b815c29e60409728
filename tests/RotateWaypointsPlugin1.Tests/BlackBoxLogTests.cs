using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace RotateWaypointsPlugin1.Tests
{
    [Collection("Licence")]
    public class BlackBoxLogTests
    {
        static BlackBoxLogTests() { LoopbackSettings.Ensure(); }

        private sealed class ReadRecord
        {
            public long Sequence;
            public int Level;
            public Guid Session;
            public string Feature;
            public string Event;
            public Dictionary<string, string> Fields = new Dictionary<string, string>();
        }

        private static readonly RSACryptoServiceProvider ServerKey = new RSACryptoServiceProvider(2048) { PersistKeyInCsp = false };

        /// <summary>
        /// The key fetch needs a signed-in user, so it always waits here; the writer gets its key
        /// the way the key client caches a verified envelope.
        /// </summary>
        private static void StartLogWithCachedKey()
        {
            LoopbackSettings.Ensure();
            SaBlackBoxKeyClient.StoreVerifiedEnvelope("test-key", ServerKey.ToXmlString(false), DateTime.UtcNow.AddHours(1));
            SaBinaryBlackBoxLog.Initialize("RotateWaypointsPlugin1.Tests", "0.0-test");
        }

        /// <summary>Seals the open segment and reads every finished segment back in the SBE2 format.</summary>
        private static List<ReadRecord> FlushAndReadBack()
        {
            Assert.True(SaBinaryBlackBoxLog.Flush(TimeSpan.FromSeconds(20)), "writer did not drain the queue");
            SaBinaryBlackBoxLog.TryRotateCurrentSegmentNoThrow();
            List<ReadRecord> records = new List<ReadRecord>();
            foreach (string path in Directory.GetFiles(SaBinaryBlackBoxLog.LogDirectory, "*.sabe"))
                records.AddRange(ReadSegment(path));
            return records;
        }

        private static List<ReadRecord> ReadSegment(string path)
        {
            List<ReadRecord> list = new List<ReadRecord>();
            using (BinaryReader r = new BinaryReader(File.OpenRead(path)))
            {
                Assert.Equal("SBE2", Encoding.ASCII.GetString(r.ReadBytes(4)));
                Assert.Equal(1, r.ReadUInt16());
                Guid session = new Guid(r.ReadBytes(16));
                r.ReadInt64();
                r.ReadBytes(r.ReadInt32());
                byte[] secret = ServerKey.Decrypt(r.ReadBytes(r.ReadInt32()), true);
                byte[] encKey = secret.Take(32).ToArray(), macKey = secret.Skip(32).ToArray();
                while (true)
                {
                    uint magic = r.ReadUInt32();
                    if (magic == 0x54454253) break; // "SBET" trailer
                    Assert.Equal(0x46454253u, magic);
                    long seq = r.ReadInt64();
                    byte[] iv = r.ReadBytes(16);
                    byte[] cipher = r.ReadBytes(r.ReadInt32());
                    byte[] mac = r.ReadBytes(32);
                    using (HMACSHA256 h = new HMACSHA256(macKey))
                    using (MemoryStream m = new MemoryStream())
                    using (BinaryWriter w = new BinaryWriter(m))
                    {
                        w.Write(seq); w.Write(iv); w.Write(cipher.Length); w.Write(cipher); w.Flush();
                        Assert.Equal(mac, h.ComputeHash(m.ToArray()));
                    }
                    byte[] plain;
                    using (Aes aes = Aes.Create())
                    using (ICryptoTransform d = aes.CreateDecryptor(encKey, iv))
                        plain = d.TransformFinalBlock(cipher, 0, cipher.Length);
                    list.Add(ParseRecord(plain, session));
                }
            }
            return list;
        }

        private static ReadRecord ParseRecord(byte[] bytes, Guid fileSession)
        {
            using (BinaryReader r = new BinaryReader(new MemoryStream(bytes)))
            {
                Assert.Equal(0x31524253u, r.ReadUInt32());
                r.ReadUInt16(); r.ReadUInt16();
                ReadRecord rec = new ReadRecord { Sequence = r.ReadInt64() };
                r.ReadInt64(); r.ReadInt32(); r.ReadInt32();
                rec.Level = r.ReadByte();
                r.ReadByte();
                rec.Session = new Guid(r.ReadBytes(16));
                Assert.Equal(fileSession, rec.Session);
                int length = r.ReadInt32();
                uint crc = r.ReadUInt32();
                byte[] payload = r.ReadBytes(length);
                Assert.Equal(crc, SaBinaryBlackBoxLog.Crc32(payload, 0, payload.Length));
                using (BinaryReader p = new BinaryReader(new MemoryStream(payload)))
                {
                    Func<string> str = () => Encoding.UTF8.GetString(p.ReadBytes(p.ReadInt32()));
                    rec.Feature = str();
                    rec.Event = str();
                    int n = p.ReadUInt16();
                    for (int i = 0; i < n; i++) { string k = str(); rec.Fields[k] = str(); }
                }
                return rec;
            }
        }

        [Fact]
        public void RecordedEventReachesAnEncryptedSegmentAndReadsBackIntact()
        {
            StartLogWithCachedKey();
            string marker = Guid.NewGuid().ToString("N");
            SaBinaryBlackBoxLog.Record("Plugin", "Test.Marker", SaBinaryBlackBoxLog.Level.Warn, "marker", marker, "count", 3, "accessToken", "secret-token-value");

            ReadRecord rec = FlushAndReadBack().Single(r => r.Event == "Test.Marker" && r.Fields["marker"] == marker);
            Assert.Equal("Plugin", rec.Feature);
            Assert.Equal((int)SaBinaryBlackBoxLog.Level.Warn, rec.Level);
            Assert.Equal(SaBinaryBlackBoxLog.CurrentSessionId, rec.Session);
            Assert.Equal("3", rec.Fields["count"]);
            Assert.Equal("Test.Marker", rec.Fields["bbOperationId"]);
            // Secrets never reach the segment in clear.
            Assert.DoesNotContain("secret-token-value", string.Join("|", rec.Fields.Values));
        }

        [Fact]
        public void PerformanceProbeRecordsOnlyPastItsThreshold()
        {
            StartLogWithCachedKey();
            using (SaBinaryBlackBoxLog.BeginPerformanceProbe("TakeoffLanding", "ProbeFast", 60000, "case", "fast")) { }
            using (SaBinaryBlackBoxLog.BeginPerformanceProbe("TakeoffLanding", "ProbeSlow", 20, "case", "slow")) { Thread.Sleep(60); }

            List<ReadRecord> records = FlushAndReadBack();
            ReadRecord slow = records.Single(r => r.Event == "Performance.ProbeSlow.Slow");
            Assert.True(double.Parse(slow.Fields["elapsedMs"], System.Globalization.CultureInfo.InvariantCulture) >= 20);
            Assert.Equal("slow", slow.Fields["case"]);
            Assert.DoesNotContain(records, r => r.Event == "Performance.ProbeFast.Slow");
        }

        private static SaBlackBoxUploadClient.UploadStatusSnapshot UploadAndWait()
        {
            string detail;
            Assert.True(SaBlackBoxUploadClient.RequestImmediateUpload(SaBinaryBlackBoxLog.LogDirectory, "test", out detail), detail);
            for (int i = 0; i < 300 && SaBlackBoxUploadClient.GetStatusSnapshot(SaBinaryBlackBoxLog.LogDirectory).Uploading; i++) Thread.Sleep(100);
            SaBlackBoxUploadClient.UploadStatusSnapshot snapshot = SaBlackBoxUploadClient.GetStatusSnapshot(SaBinaryBlackBoxLog.LogDirectory);
            Assert.False(snapshot.Uploading);
            return snapshot;
        }

        [Fact]
        public void UploadKeepsSegmentsUntilTheServerTakesThem()
        {
            StartLogWithCachedKey();
            SaBinaryBlackBoxLog.Record("Plugin", "Test.UploadCandidate", SaBinaryBlackBoxLog.Level.Info);
            Assert.True(SaBinaryBlackBoxLog.Flush(TimeSpan.FromSeconds(20)));
            using (LicenceServerStandIn server = new LicenceServerStandIn())
            {
                QuantumAuthState.ClearMemoryOnly();
                SaBlackBoxUploadClient.UploadStatusSnapshot snapshot = UploadAndWait();
                Assert.Equal("auth-wait", snapshot.Phase);
                Assert.True(snapshot.PendingFileCount > 0);

                try
                {
                    QuantumAuthState.SetLoggedIn("stand-in-session-token", "pilot@example.com");
                    snapshot = UploadAndWait();
                    Assert.Equal("deferred", snapshot.Phase);
                    Assert.Contains("POST /api/client-logs/blackbox/session -> 401", server.Requests);
                    Assert.True(snapshot.PendingFileCount > 0);
                    Assert.Null(snapshot.LastCompletedUtc);
                }
                finally
                {
                    QuantumAuthState.ClearMemoryOnly();
                }
            }
        }

        [Fact]
        public void RetentionPrunesPastItsLimitsAndKeepsTheNewest()
        {
            string dir = TestProcess.NewTempDirectory();
            DateTime now = DateTime.UtcNow;
            Func<string, int, List<string>> make = (prefix, count) => Enumerable.Range(0, count).Select(i =>
            {
                string p = Path.Combine(dir, prefix + i.ToString("D3") + ".sabe");
                File.WriteAllBytes(p, new byte[16]);
                return p;
            }).ToList();

            // Over the 64-file limit: the six oldest go.
            List<string> many = make("count", 70);
            for (int i = 0; i < many.Count; i++) File.SetLastWriteTimeUtc(many[i], now.AddMinutes(i - 70));
            SaBlackBoxRetentionPolicy.Result result = SaBlackBoxRetentionPolicy.Run(dir, string.Empty, "test", true);
            Assert.Equal(6, result.FilesDeleted);
            Assert.True(many.Take(6).All(p => !File.Exists(p)) && many.Skip(6).All(File.Exists));

            // Past 45 days: old files go, but the newest eight always stay.
            foreach (string p in Directory.GetFiles(dir)) File.Delete(p);
            List<string> old = make("old", 12);
            for (int i = 0; i < old.Count; i++) File.SetLastWriteTimeUtc(old[i], now.AddDays(-60 + i));
            result = SaBlackBoxRetentionPolicy.Run(dir, string.Empty, "test", true);
            Assert.Equal(4, result.FilesDeleted);
            Assert.True(old.Take(4).All(p => !File.Exists(p)) && old.Skip(4).All(File.Exists));
        }
    }
}
