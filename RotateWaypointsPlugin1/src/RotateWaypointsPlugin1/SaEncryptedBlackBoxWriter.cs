using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// One encrypted black-box segment ("SBE2"). While open the file is *.sabpart; closing it
    /// cleanly renames it to *.sabe, the form the upload client sends and retention prunes.
    ///
    /// Layout (little-endian): "SBE2", ushort format 1, session Guid (16), long created UTC ticks,
    /// int keyId byte length + UTF-8 keyId, int wrapped-key length + wrapped key. The wrapped key
    /// is the 64-byte segment secret (32 AES-256 bytes, then 32 HMAC-SHA256 bytes) encrypted with
    /// the black-box public key of the cached envelope (RSA-OAEP). Then frames: uint "SBEF",
    /// long sequence, 16-byte IV, int cipher length, AES-256-CBC/PKCS7 cipher of one record,
    /// 32-byte HMAC-SHA256 over sequence, IV, length and cipher. A clean close appends uint
    /// "SBET" and the long frame count. The segment secret never leaves the process in clear.
    /// </summary>
    internal sealed class SaEncryptedBlackBoxWriter : IDisposable
    {
        internal static readonly byte[] FileMagic = Encoding.ASCII.GetBytes("SBE2");
        internal const ushort FormatVersion = 1;
        internal const uint FrameMagic = 0x46454253; // "SBEF"
        internal const uint TrailerMagic = 0x54454253; // "SBET"
        internal const string PartialExtension = ".sabpart";
        internal const string FinalExtension = ".sabe";

        private readonly object _sync = new object();
        private FileStream _stream;
        private BinaryWriter _writer;
        private byte[] _encKey;
        private byte[] _macKey;
        private string _partPath;
        private long _frames;

        private SaEncryptedBlackBoxWriter()
        {
        }

        public string CurrentPath
        {
            get { return _partPath ?? string.Empty; }
        }

        public long Length
        {
            get
            {
                lock (_sync) { return _stream != null ? _stream.Length : 0L; }
            }
        }

        public static bool TryCreate(string directory, Guid sessionId, out SaEncryptedBlackBoxWriter writer, out string reason)
        {
            writer = null;
            reason = null;
            string keyId, publicKeyXml;
            if (!SaBlackBoxKeyClient.TryGetCachedEnvelope(out keyId, out publicKeyXml, out reason))
                return false;

            byte[] secret = new byte[64];
            byte[] wrapped = null;
            SaEncryptedBlackBoxWriter created = new SaEncryptedBlackBoxWriter();
            try
            {
                if (string.IsNullOrWhiteSpace(directory))
                {
                    reason = "black-box log directory is not set";
                    return false;
                }
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(secret);
                using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                {
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(publicKeyXml);
                    wrapped = rsa.Encrypt(secret, true);
                }

                created._encKey = new byte[32];
                created._macKey = new byte[32];
                Buffer.BlockCopy(secret, 0, created._encKey, 0, 32);
                Buffer.BlockCopy(secret, 32, created._macKey, 0, 32);

                Directory.CreateDirectory(directory);
                DateTime now = DateTime.UtcNow;
                string name = "bb_" + now.ToString("yyyyMMdd_HHmmss_fff", CultureInfo.InvariantCulture) + "_" + sessionId.ToString("N").Substring(0, 8);
                string path = Path.Combine(directory, name + PartialExtension);
                for (int i = 1; File.Exists(path) || File.Exists(Path.ChangeExtension(path, FinalExtension)); i++)
                    path = Path.Combine(directory, name + "_" + i.ToString(CultureInfo.InvariantCulture) + PartialExtension);

                created._stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read | FileShare.Delete);
                created._writer = new BinaryWriter(created._stream, Encoding.UTF8, true);
                created._partPath = path;
                byte[] keyIdBytes = Encoding.UTF8.GetBytes(keyId ?? string.Empty);
                created._writer.Write(FileMagic);
                created._writer.Write(FormatVersion);
                created._writer.Write(sessionId.ToByteArray());
                created._writer.Write(now.Ticks);
                created._writer.Write(keyIdBytes.Length);
                created._writer.Write(keyIdBytes);
                created._writer.Write(wrapped.Length);
                created._writer.Write(wrapped);
                created._writer.Flush();
                writer = created;
                created = null;
                return true;
            }
            catch (Exception ex)
            {
                reason = "encrypted segment could not be opened: " + ex.GetType().Name + ": " + ex.Message;
                return false;
            }
            finally
            {
                Array.Clear(secret, 0, secret.Length);
                if (created != null) created.Dispose();
            }
        }

        public void WriteFrame(long sequence, byte[] record)
        {
            if (record == null) throw new ArgumentNullException("record");
            lock (_sync)
            {
                if (_writer == null) throw new ObjectDisposedException("SaEncryptedBlackBoxWriter");
                byte[] iv = new byte[16];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(iv);
                byte[] cipher;
                using (Aes aes = Aes.Create())
                {
                    aes.Mode = CipherMode.CBC;
                    aes.Padding = PaddingMode.PKCS7;
                    using (ICryptoTransform enc = aes.CreateEncryptor(_encKey, iv))
                        cipher = enc.TransformFinalBlock(record, 0, record.Length);
                }
                byte[] mac = ComputeFrameMac(_macKey, sequence, iv, cipher);
                _writer.Write(FrameMagic);
                _writer.Write(sequence);
                _writer.Write(iv);
                _writer.Write(cipher.Length);
                _writer.Write(cipher);
                _writer.Write(mac);
                _frames++;
            }
        }

        internal static byte[] ComputeFrameMac(byte[] macKey, long sequence, byte[] iv, byte[] cipher)
        {
            using (HMACSHA256 hmac = new HMACSHA256(macKey))
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter bw = new BinaryWriter(ms))
            {
                bw.Write(sequence);
                bw.Write(iv);
                bw.Write(cipher.Length);
                bw.Write(cipher);
                bw.Flush();
                return hmac.ComputeHash(ms.ToArray());
            }
        }

        public void Flush(bool durable)
        {
            lock (_sync)
            {
                if (_writer == null) return;
                _writer.Flush();
                _stream.Flush(durable);
            }
        }

        /// <summary>Writes the trailer, closes the file and renames it to its final *.sabe name.</summary>
        public void FinalizeAndClose()
        {
            string part;
            lock (_sync)
            {
                if (_writer == null) return;
                _writer.Write(TrailerMagic);
                _writer.Write(_frames);
                _writer.Flush();
                _stream.Flush(true);
                part = _partPath;
                CloseNoLock();
            }
            File.Move(part, Path.ChangeExtension(part, FinalExtension));
        }

        /// <summary>Closes without finalizing; the *.sabpart file stays for retention to judge.</summary>
        public void Dispose()
        {
            lock (_sync) CloseNoLock();
        }

        private void CloseNoLock()
        {
            try { if (_writer != null) _writer.Dispose(); } catch { }
            try { if (_stream != null) _stream.Dispose(); } catch { }
            _writer = null;
            _stream = null;
            if (_encKey != null) Array.Clear(_encKey, 0, _encKey.Length);
            if (_macKey != null) Array.Clear(_macKey, 0, _macKey.Length);
        }
    }
}
