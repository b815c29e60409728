using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace ZentaTia.Protect
{
    /// <summary>
    /// Loader of the legacy ZentaTia.dll (the HWID and sa.auth scheme that SaAuthPromptForm
    /// falls back to): loads the DLL, runs SA_Init with the vendor blob and reads the 32-byte HWID
    /// through SA_ComputeHWIDEx (v2) or SA_ComputeHWID (v1). Every step adds a line to LastReport.
    /// </summary>
    internal sealed class ZentaTiaLoader
    {
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibraryW(string lpFileName);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int InitDelegate(byte[] vendorBlob, int vendorBlobLength, byte[] device, ref int deviceLength);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate int ComputeHwidDelegate(byte[] hwid32);

        private IntPtr _module;
        private readonly StringBuilder _report = new StringBuilder();

        public string LastReport { get { return _report.ToString(); } }

        public bool Probe(string dll)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(dll) || !File.Exists(dll))
                {
                    Log("ZentaTia.dll not found: " + dll);
                    return false;
                }
                _module = LoadLibraryW(dll);
                if (_module == IntPtr.Zero)
                {
                    Log("LoadLibrary failed, Win32=" + Marshal.GetLastWin32Error());
                    return false;
                }
                Log("loaded " + dll);
                return true;
            }
            catch (Exception ex)
            {
                Log("load failed: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        public bool TryInitializeNative(string vendorBlobPath, out int rc, out byte[] device, out byte[] hwid)
        {
            rc = -1;
            device = null;
            hwid = null;
            try
            {
                var init = Bind<InitDelegate>("SA_Init");
                if (init == null) return false;
                byte[] blob = !string.IsNullOrWhiteSpace(vendorBlobPath) && File.Exists(vendorBlobPath)
                    ? File.ReadAllBytes(vendorBlobPath)
                    : new byte[0];
                byte[] deviceBuffer = new byte[256];
                int deviceLength = deviceBuffer.Length;
                rc = init(blob, blob.Length, deviceBuffer, ref deviceLength);
                Log("SA_Init rc=" + rc + ", vendor blob " + blob.Length + " bytes");
                if (rc != 0) return false;

                byte[] buffer = new byte[32];
                var v2 = Bind<ComputeHwidDelegate>("SA_ComputeHWIDEx");
                if (v2 != null && v2(buffer) == 0)
                {
                    Log("HWID computed by v2");
                }
                else
                {
                    var v1 = Bind<ComputeHwidDelegate>("SA_ComputeHWID");
                    if (v1 == null || v1(buffer) != 0)
                    {
                        Log("HWID unavailable");
                        return false;
                    }
                    Log("HWID computed by v1");
                }
                device = new byte[Math.Max(0, Math.Min(deviceLength, deviceBuffer.Length))];
                Buffer.BlockCopy(deviceBuffer, 0, device, 0, device.Length);
                Array.Clear(deviceBuffer, 0, deviceBuffer.Length);
                hwid = buffer;
                return true;
            }
            catch (Exception ex)
            {
                Log("init failed: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// sa.auth holds an RSA PKCS#1 v1.5 SHA-256 signature over the HWID, checked with the PEM
        /// public key.
        /// </summary>
        public bool VerifyAuth(string publicKeyPath, string signaturePath, byte[] hwid)
        {
            try
            {
                if (hwid == null || hwid.Length == 0) return false;
                RSAParameters parameters = PemPublicKeyLoader.LoadRsaParametersFromPem(File.ReadAllText(publicKeyPath));
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.ImportParameters(parameters);
                    bool ok = rsa.VerifyData(hwid, CryptoConfig.MapNameToOID("SHA256"), File.ReadAllBytes(signaturePath));
                    Log("sa.auth signature " + (ok ? "valid" : "invalid"));
                    return ok;
                }
            }
            catch (Exception ex)
            {
                Log("sa.auth check failed: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        private T Bind<T>(string name) where T : class
        {
            if (_module == IntPtr.Zero)
            {
                Log("not loaded: " + name);
                return null;
            }
            IntPtr proc = GetProcAddress(_module, name);
            if (proc == IntPtr.Zero)
            {
                Log("missing export " + name);
                return null;
            }
            return Marshal.GetDelegateForFunctionPointer(proc, typeof(T)) as T;
        }

        private void Log(string line)
        {
            _report.AppendLine(line);
        }
    }
}
