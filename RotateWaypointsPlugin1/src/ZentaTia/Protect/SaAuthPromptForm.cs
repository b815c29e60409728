/*
 * Decides whether the plugin is licensed and, when it is not, shows a dialog with the machine's
 * HWID for the user to copy. EnsureAuthorizedOrPrompt first tries a local offline license and a
 * cached device identity on the caller's thread. If both fail, it returns false at once and
 * continues on a thread-pool task: that task loads the native library, gets device and HWID bytes,
 * retries the license check with that HWID, and then falls back to a signature-file check. Only
 * when every check fails does it build a text report and open SaAuthPromptForm on a separate STA
 * thread. HWID byte arrays are wrapped in ByteReleasable so they can be zeroed when released.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using MemGeom;


namespace ZentaTia.Protect
{
    /// <summary>
    /// A read-only dialog that shows the diagnostic report and offers buttons to copy the HWID as
    /// hex, as Base64, or the whole report. Its constructor is private, so instances are created
    /// only by EnsureAuthorizedOrPrompt.
    /// </summary>
    public sealed class SaAuthPromptForm : Form
    {
        private readonly TextBox _txt;
        private readonly Button _btnCopyHex, _btnCopyB64, _btnCopyAll;
        private readonly Label _title;

        /// <summary>
        /// Holds a byte array so the memory manager can wipe it: ReleaseMemory zeroes the array and
        /// drops the reference.
        /// </summary>
        private sealed class ByteReleasable : IReleasable
        {
            public byte[] Buffer;
            private int _released;
            public ByteReleasable(byte[] buf) { Buffer = buf; _released = 0; }
            public void ReleaseMemory(MemoryContext ctx)
            {
                // 멀티스레드 경합 하에서 단 1회만 해제 강제
                if (Interlocked.Exchange(ref _released, 1) == 1) return;
                // After release, Buffer is null, so ToHexString and ToBase64 return "(null)".
                if (Buffer != null)
                {
                    try { Array.Clear(Buffer, 0, Buffer.Length); } catch { }
                    Buffer = null;
                }
            }
            /// <summary>
            /// For example, bytes 0x0A, 0xFF give "0AFF": BitConverter produces "0A-FF" and the
            /// dashes are removed.
            /// </summary>
            public string ToHexString()
            {
                // Buffer is read into a local once, so a concurrent release that nulls the field
                // cannot cause a null dereference between the check and the conversion.
                var buf = Buffer;
                if (buf == null || buf.Length == 0) return "(null)";
                try { return BitConverter.ToString(buf).Replace("-", ""); }
                catch { return "(err)"; }
            }
            public string ToBase64()
            {
                var buf = Buffer;
                if (buf == null || buf.Length == 0) return "(null)";
                try { return Convert.ToBase64String(buf); }
                catch { return "(err)"; }
            }
        }

        /// <summary>
        /// The hex and b64 strings are captured by the copy buttons' click handlers; info fills the
        /// text box and is what Copy All copies.
        /// </summary>
        private SaAuthPromptForm(string info, string hex, string b64)
        {
            Text = "ZentaTia 授权提示";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9f);
            Size = new Size(720, 520);

            _title = new Label
            {
                Text = "未检测到有效授权，请把下列 HWID 发送给开发者进行授权",
                AutoSize = false,
                Dock = DockStyle.Top,
                Height = 56,
                Padding = new Padding(16, 12, 16, 0),
                Font = new Font("Segoe UI Semibold", 10.5f),
                ForeColor = Color.FromArgb(40, 40, 40)
            };

            _txt = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White,
                ForeColor = Color.Black,
                Font = new Font("Consolas", 10f),
                Text = info
            };

            var pnlBtn = new Panel { Dock = DockStyle.Bottom, Height = 64, Padding = new Padding(16) };

            _btnCopyHex = new Button
            {
                Text = "复制 HEX",
                Width = 100,
                Height = 32,
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            _btnCopyHex.FlatAppearance.BorderSize = 0;
            _btnCopyHex.Click += (s, e) =>
            {
                // Clipboard or message box failures are swallowed, so a failed copy shows nothing.
                try { Clipboard.SetText(hex); MessageBox.Show("已复制 HEX。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); } catch { }
            };

            _btnCopyB64 = new Button
            {
                Text = "复制 BASE64",
                Width = 120,
                Height = 32,
                Left = 120,
                BackColor = Color.FromArgb(0, 120, 215),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            _btnCopyB64.FlatAppearance.BorderSize = 0;
            _btnCopyB64.Click += (s, e) =>
            {
                try { Clipboard.SetText(b64); MessageBox.Show("已复制 BASE64。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); } catch { }
            };

            _btnCopyAll = new Button
            {
                Text = "复制全部",
                Width = 100,
                Height = 32,
                Left = 256,
                BackColor = Color.FromArgb(99, 99, 99),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            _btnCopyAll.FlatAppearance.BorderSize = 0;
            _btnCopyAll.Click += (s, e) =>
            {
                try { Clipboard.SetText(info); MessageBox.Show("已复制全部信息。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); } catch { }
            };

            var btnClose = new Button
            {
                Text = "关闭",
                Width = 80,
                Height = 32,
                Anchor = AnchorStyles.Right | AnchorStyles.Bottom,
                Left = ClientSize.Width - 96,
                BackColor = Color.FromArgb(200, 50, 50),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnClose.FlatAppearance.BorderSize = 0;
            btnClose.Click += (s, e) => Close();

            pnlBtn.Controls.Add(_btnCopyHex);
            pnlBtn.Controls.Add(_btnCopyB64);
            pnlBtn.Controls.Add(_btnCopyAll);
            pnlBtn.Controls.Add(btnClose);

            // Keeps the close button 96 pixels from the panel's right edge; the Resize handler
            // repeats this whenever the panel's width changes.
            btnClose.Location = new Point(pnlBtn.Width - 96, 16);
            pnlBtn.Resize += (s, e) => { btnClose.Location = new Point(pnlBtn.Width - 96, 16); };

            // The add order matters for docking. The Fill text box is added first, so it is laid
            // out last and takes the space left by the bottom panel and the top title.
            Controls.Add(_txt);
            Controls.Add(pnlBtn);
            Controls.Add(_title);
        }

        /// <summary>
        /// Returns true only when a check on the calling thread succeeds; otherwise it returns
        /// false at once and continues in the background. That background work may still pass
        /// without showing anything, so false does not mean the license is absent. Any exception
        /// also yields false.
        /// </summary>
        public static bool EnsureAuthorizedOrPrompt(System.Windows.Forms.IWin32Window owner = null)
        {
            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;

                // 优先使用本地离线授权与缓存的设备标识进行验证
                try
                {
                    var offlineDecision = RotateWaypointsPlugin1.SaLicenseClient.EvaluateLocalOfflineLicense();
                    if (offlineDecision != null && offlineDecision.Allowed)
                    {
                        return true;
                    }

                    // The cached HWID, if there is one, is checked against the local license file;
                    // a missing or blank value skips this check.
                    SaDeviceIdentity.BeginBackgroundWarmup(baseDir);
                    string cachedHwidB64;
                    if (SaDeviceIdentity.TryGetCachedOrTrustedDeviceB64(out cachedHwidB64)
                        && !string.IsNullOrWhiteSpace(cachedHwidB64))
                    {
                        SaLicenseVerifier.LicenseInfo cachedInfo;
                        string cachedReason;
                        if (SaLicenseVerifier.TryVerifyLocalLicense(baseDir, cachedHwidB64, out cachedInfo, out cachedReason))
                        {
                            return true;
                        }
                    }
                }
                catch
                {
                }

                // Fire-and-forget: the task is discarded, so its outcome and any failure are
                // invisible to the caller.
                _ = System.Threading.Tasks.Task.Run(() =>
                {
                    SmartPtr<ByteReleasable> _spBytes = null;
                    SmartPtr<ByteReleasable> _spHwid = null;

                    try
                    {


                        var loader = new ZentaTiaLoader();
                        string dll = Path.Combine(baseDir, "ZentaTia.dll");

                        // 1) 先探測并初始化（用于拿 SA_Init/HWID，供“复制到剪贴板”）
                        bool okLoad = loader.Probe(dll);
                        int initRc = -1;
                        byte[] devBytes = null;
                        byte[] hwidBytes = null;
                        // TryInitializeNative is skipped when the probe fails, leaving gotHwid
                        // false and the HWID null. The vendor blob path comes from
                        // DiscoverVendorBlob and may be null.
                        bool gotHwid = okLoad && loader.TryInitializeNative(DiscoverVendorBlob(baseDir), out initRc, out devBytes, out hwidBytes);

                        // Non-empty buffers are wrapped so the finally block can release them; if
                        // wrapping throws, the raw arrays are still used below.
                        if (devBytes != null && devBytes.Length > 0) { try { _spBytes = Smart.Wrap(new ByteReleasable(devBytes), devBytes.Length); } catch { } }
                        if (hwidBytes != null && hwidBytes.Length > 0) { try { _spHwid = Smart.Wrap(new ByteReleasable(hwidBytes), hwidBytes.Length); } catch { } }

                        // 2) 先走本地 License 验证（优先）
                        bool okLicense = false;
                        string licenseReason = null;

                        try
                        {
                            string usedHwid = "(null)";
                            // Only a 32-byte HWID is used. Any other length leaves the literal
                            // "(null)" as the identity passed to the verifier.
                            if (hwidBytes != null && hwidBytes.Length == 32) usedHwid = Convert.ToBase64String(hwidBytes);


                            SaLicenseVerifier.LicenseInfo licInfo;
                            string licWhy;
                            okLicense = SaLicenseVerifier.TryVerifyLocalLicense(baseDir, usedHwid, out licInfo, out licWhy);
                            licenseReason = licWhy;

                            // If the HWID-based check fails, the offline evaluation runs again;
                            // licenseReason keeps the first check's reason for the report.
                            if (!okLicense)
                            {
                                okLicense = RotateWaypointsPlugin1.SaLicenseClient.EvaluateLocalOfflineLicense()?.Allowed ?? false;
                            }
                        }
                        catch (Exception ex)
                        {
                            okLicense = false;
                            licenseReason = ex.Message;
                        }

                        // 3) License 通过 → 直接放行
                        if (okLicense)
                        {
                            return;
                        }

                        // 4) 回退：旧模式（sig + SA_Init/HWID）
                        string pubPath = Path.Combine(baseDir, "zentatia_pub.pem");
                        string sigPath = Path.Combine(baseDir, "sa.auth");

                        bool hasPub = File.Exists(pubPath);
                        bool hasSig = File.Exists(sigPath);

                        bool verified = false;
                        // The signature path needs the HWID plus both the public key file and the
                        // signature file in the base directory; otherwise verified stays false.
                        if (gotHwid && hasPub && hasSig)
                        {
                            // Prefers the wrapped buffer, which has not been released yet at this
                            // point.
                            var hwidRaw = _spHwid != null ? _spHwid.UnsafeGet().Buffer : hwidBytes;
                            verified = loader.VerifyAuth(pubPath, sigPath, hwidRaw);
                        }

                        if (okLoad && gotHwid && verified)
                        {
                            return;
                        }

                        // 5) 打开提示窗口（替代 MessageBox 弹窗）
                        string archDll = GetPeArchOrUnknown(dll);
                        string procArch = Environment.Is64BitProcess ? "x64" : "x86";
                        string policyHint = InferPolicyFromLog(loader.LastReport);

                        string hex;
                        string b64;
                        // Wrapping only needed a non-empty HWID, so this branch formats an HWID of
                        // any length. The raw-array branch below needs exactly 32 bytes and
                        // otherwise shows "(null)".
                        if (_spHwid != null)
                        {
                            hex = _spHwid.UnsafeGet().ToHexString();
                            b64 = _spHwid.UnsafeGet().ToBase64();
                        }
                        else if (hwidBytes != null && hwidBytes.Length == 32)
                        {
                            hex = BitConverter.ToString(hwidBytes).Replace("-", "");
                            b64 = Convert.ToBase64String(hwidBytes);
                        }
                        else
                        {
                            hex = "(null)";
                            b64 = "(null)";
                        }

                        var sb = new System.Text.StringBuilder(768);
                        sb.AppendLine("环境信息：");
                        // SA_Init shows -1 whenever no HWID was obtained, whatever initRc holds.
                        sb.AppendLine($"  Process={procArch}, DLL={archDll}, SA_Init={(gotHwid ? initRc : -1)}");
                        if (!string.IsNullOrEmpty(policyHint)) sb.AppendLine("  " + policyHint);
                        sb.AppendLine();
                        sb.AppendLine("============= 本机 HWID =============");
                        sb.AppendLine("HEX   : " + hex);
                        sb.AppendLine("BASE64: " + b64);
                        sb.AppendLine("=====================================");
                        sb.AppendLine();
                        sb.AppendLine("当前未通过授权。");
                        sb.AppendLine("请将 HWID(BASE64) 发送给开发者以签发 License（sa.license.json）。");
                        sb.AppendLine("需要文件：");
                        sb.AppendLine("  1) sa.license.json（服务器签发返回的 JSON 原样保存）");
                        sb.AppendLine("  2) sa_license_public.pem（服务器公钥）");

                        if (!string.IsNullOrEmpty(licenseReason))
                        {
                            sb.AppendLine();
                            sb.AppendLine("[License 校验失败原因]");
                            sb.AppendLine(licenseReason);
                        }

                        // WinForms dialogs and clipboard calls need an STA thread, which
                        // thread-pool threads are not, so a dedicated STA thread is started. It is
                        // marked as a background thread, so it does not keep the process alive.
                        var t = new Thread(() =>
                        {
                            try
                            {
                                // The report and both HWID strings are already built, so the
                                // dialog does not depend on the buffers released in finally.
                                using (var dlg = new SaAuthPromptForm(sb.ToString(), hex, b64))
                                {
                                    dlg.ShowDialog(owner);
                                }
                            }
                            catch { /* 忽略 UI 线程异常 */ }
                        });
                        t.SetApartmentState(ApartmentState.STA);
                        t.IsBackground = true;
                        t.Start();
                    }
                    catch
                    {
                    }
                    finally
                    {
                        // 彻底释放 DeviceID Buffer，并执行增量收集
                        try { _spHwid?.Dispose(); } catch { }
                        try { _spBytes?.Dispose(); } catch { }
                        try { MemoryManager.Instance.TryCollectIncremental(16, 8); } catch { }
                    }
                });

                return false; // 不阻塞主线程
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the first candidate that is non-blank and exists as a file, in this order: the
        /// SA_VENDOR_BLOB environment variable, two files in the base directory, then a file under
        /// the common application data folder. Returns null when none exists.
        /// </summary>
        private static string DiscoverVendorBlob(string baseDir)
        {
            return new[]
            {
                Environment.GetEnvironmentVariable("SA_VENDOR_BLOB"),
                Path.Combine(baseDir, "sa_vendor_pubkey.blob"),
                Path.Combine(baseDir, "zentatia_pub.blob"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZentaTia", "sa_vendor_pubkey.blob")
            }.FirstOrDefault(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p));
        }

        /// <summary>
        /// Checks the MZ signature and follows the e_lfanew offset at 0x3C to the PE signature,
        /// then maps the Machine field to x64 or x86. Other values are shown in hex, so 0x1C0
        /// becomes "Unknown(0x01C0)". A read failure gives the exception type, such as
        /// "Unknown(FileNotFoundException)".
        /// </summary>
        private static string GetPeArchOrUnknown(string path)
        {
            try
            {
                using (var fs = File.OpenRead(path))
                using (var br = new BinaryReader(fs))
                {
                    ushort mz = br.ReadUInt16(); if (mz != 0x5A4D) return "Unknown(MZ?)";
                    fs.Seek(0x3C, SeekOrigin.Begin);
                    int lfanew = br.ReadInt32();
                    fs.Seek(lfanew, SeekOrigin.Begin);
                    uint sig = br.ReadUInt32(); if (sig != 0x00004550) return "Unknown(PE?)";
                    ushort machine = br.ReadUInt16();
                    if (machine == 0x8664) return "x64";
                    if (machine == 0x014c) return "x86";
                    return "Unknown(0x" + machine.ToString("X4") + ")";
                }
            }
            catch (Exception ex)
            {
                return "Unknown(" + ex.GetType().Name + ")";
            }
        }

        /// <summary>
        /// Looks for the v2 marker first and then v1, ignoring case. An empty log or no marker
        /// yields an empty string, which the caller leaves out of the report.
        /// </summary>
        private static string InferPolicyFromLog(string log)
        {
            if (string.IsNullOrEmpty(log)) return "";
            if (log.IndexOf("HWID computed by v2", StringComparison.OrdinalIgnoreCase) >= 0)
                return "HWID Policy: v2 (SA_ComputeHWIDEx)";
            if (log.IndexOf("HWID computed by v1", StringComparison.OrdinalIgnoreCase) >= 0)
                return "HWID Policy: v1 (fallback)";
            return "";
        }
    }
}
