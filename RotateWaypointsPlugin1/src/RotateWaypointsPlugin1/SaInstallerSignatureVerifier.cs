using System;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// Signer check of a downloaded installer: reads the certificate of the file's Authenticode
    /// signer and requires the expected thumbprint and a chain to a trusted root. It does not
    /// verify the signature over the file's bytes; the file's integrity rests on the SHA-256 that
    /// SaPluginUpdateCoordinator checks first.
    /// </summary>
    internal static class SaInstallerSignatureVerifier
    {
        /// <summary>Keeps the hex digits only, upper-cased; null or no digits gives "".</summary>
        internal static string NormalizeThumbprint(string thumbprint)
        {
            var sb = new StringBuilder();
            foreach (char c in thumbprint ?? string.Empty)
                if (Uri.IsHexDigit(c)) sb.Append(char.ToUpperInvariant(c));
            return sb.ToString();
        }

        internal static bool TryVerify(string path, string expectedThumbprint, out string signerThumbprint, out string error)
        {
            signerThumbprint = string.Empty;
            error = null;
            string expected = NormalizeThumbprint(expectedThumbprint);
            if (expected.Length == 0)
            {
                error = "未配置发布证书指纹。";
                return false;
            }
            try
            {
                using (var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path)))
                {
                    signerThumbprint = NormalizeThumbprint(signer.Thumbprint);
                    if (!string.Equals(signerThumbprint, expected, StringComparison.Ordinal))
                    {
                        error = "安装器签名证书与官方发布证书不一致。";
                        return false;
                    }
                    using (var chain = new X509Chain())
                    {
                        if (!chain.Build(signer))
                        {
                            error = "安装器签名证书链不受信任。";
                            return false;
                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                error = "安装器没有有效的数字签名：" + ex.Message;
                return false;
            }
        }
    }
}
