using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;
using System.Security.Cryptography;

namespace ZentaTia.Protect
{
    /// <summary>
    /// 基于 CNG（bcrypt.dll）的 AES-GCM 加密封装。
    /// </summary>
    internal sealed class AesGcmCng : IDisposable
    {
        #region 原生 API
        private const string BCRYPT_AES_ALGORITHM = "AES";
        private const string BCRYPT_CHAINING_MODE = "ChainingMode";
        private const string BCRYPT_CHAIN_MODE_GCM = "ChainingModeGCM";
        private const string BCRYPT_OBJECT_LENGTH = "ObjectLength";

        /// <summary>
        /// Field order and sizes must match the native structure read through the ref argument;
        /// cbData is 64-bit. Reordering or retyping fields corrupts what CNG reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO
        {
            public int cbSize; public int dwInfoVersion;
            public IntPtr pbNonce; public int cbNonce;
            public IntPtr pbAuthData; public int cbAuthData;
            public IntPtr pbTag; public int cbTag;
            public IntPtr pbMacContext; public int cbMacContext;
            public int cbAAD; public ulong cbData; public int dwFlags;
        }

        [DllImport("bcrypt.dll", CharSet = CharSet.Unicode)]
        private static extern int BCryptOpenAlgorithmProvider(out IntPtr phAlgorithm, string pszAlgId, string pszImplementation, int dwFlags);
        [DllImport("bcrypt.dll", CharSet = CharSet.Unicode)]
        private static extern int BCryptSetProperty(IntPtr hObject, string pszProperty, byte[] pbInput, int cbInput, int dwFlags);
        [DllImport("bcrypt.dll", CharSet = CharSet.Unicode)]
        private static extern int BCryptGetProperty(IntPtr hObject, string pszProperty, byte[] pbOutput, int cbOutput, out int pcbResult, int dwFlags);
        [DllImport("bcrypt.dll")]
        private static extern int BCryptGenerateSymmetricKey(IntPtr hAlgorithm, out IntPtr phKey, byte[] pbKeyObject, int cbKeyObject, byte[] pbSecret, int cbSecret, int dwFlags);
        [DllImport("bcrypt.dll")]
        private static extern int BCryptEncrypt(IntPtr hKey, byte[] pbInput, int cbInput, ref BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO pPaddingInfo, byte[] pbIV, int cbIV, byte[] pbOutput, int cbOutput, out int pcbResult, int dwFlags);
        [DllImport("bcrypt.dll")] private static extern int BCryptDestroyKey(IntPtr hKey);
        [DllImport("bcrypt.dll")] private static extern int BCryptCloseAlgorithmProvider(IntPtr hAlgorithm, int dwFlags);
        #endregion

        private IntPtr _hAlg = IntPtr.Zero;
        private IntPtr _hKey = IntPtr.Zero;
        private byte[] _keyObj;

        /// <summary>
        /// 构造 CNG AES-GCM 加密实例并初始化密钥对象。
        /// </summary>
        /// <param name="key">AES 原始密钥字节数组（通常为 32 字节）。</param>
        public AesGcmCng(byte[] key)
        {
            // Each later failure calls Dispose before throwing, so the provider handle opened here
            // is released. Dispose tolerates handles that are still zero.
            int st = BCryptOpenAlgorithmProvider(out _hAlg, BCRYPT_AES_ALGORITHM, null, 0);
            if (st != 0) throw new CryptographicException("BCryptOpenAlgorithmProvider 失败: " + st);
            // CNG expects a UTF-16 string including its terminator: 15 characters plus null = 16
            // chars = 32 bytes.
            var val = Encoding.Unicode.GetBytes(BCRYPT_CHAIN_MODE_GCM + "\0");
            st = BCryptSetProperty(_hAlg, BCRYPT_CHAINING_MODE, val, val.Length, 0);
            if (st != 0) { Dispose(); throw new CryptographicException("BCryptSetProperty(GCM) 失败: " + st); }

            // ObjectLength is a 4-byte value, so any other result size is rejected. BitConverter
            // reads it in machine byte order.
            byte[] lenBuf = new byte[4];
            int resLen;
            st = BCryptGetProperty(_hAlg, BCRYPT_OBJECT_LENGTH, lenBuf, lenBuf.Length, out resLen, 0);
            if (st != 0 || resLen != 4) { Dispose(); throw new CryptographicException("BCryptGetProperty(OBJLEN) 失败: " + st); }
            int objLen = BitConverter.ToInt32(lenBuf, 0);
            // CNG keeps using this caller-supplied buffer for the key's lifetime. It is held in a
            // field and cleared only after the key is destroyed.
            _keyObj = new byte[objLen];

            // The key must be a length AES accepts (16, 24 or 32 bytes); otherwise the call fails
            // and the constructor throws.
            st = BCryptGenerateSymmetricKey(_hAlg, out _hKey, _keyObj, _keyObj.Length, key, key.Length, 0);
            if (st != 0) { Dispose(); throw new CryptographicException("BCryptGenerateSymmetricKey 失败: " + st); }
        }

        /// <summary>
        /// 使用 AES-GCM 加密明文，并可选附加关联数据（AAD）。
        /// </summary>
        /// <param name="nonce">12 字节随机数（必须唯一）。</param>
        /// <param name="plaintext">明文数据。</param>
        /// <param name="aad">附加关联数据（可为 null）。</param>
        /// <param name="ciphertext">输出：密文。</param>
        /// <param name="tag16">输出：16 字节认证标签。</param>
        public void Encrypt(byte[] nonce, byte[] plaintext, byte[] aad, out byte[] ciphertext, out byte[] tag16)
        {
            if (nonce == null || nonce.Length != 12) throw new ArgumentException("nonce 必须为 12 字节");
            if (plaintext == null) throw new ArgumentNullException(nameof(plaintext));

            // GCM adds no padding, so 100 plaintext bytes give 100 ciphertext bytes plus a
            // separate 16-byte tag.
            ciphertext = new byte[plaintext.Length];
            tag16 = new byte[16];

            // The native call reaches nonce and tag through raw pointers in info, so they stay
            // pinned until finally. plaintext and ciphertext are marshalled as arrays for the call
            // only.
            GCHandle hNonce = GCHandle.Alloc(nonce, GCHandleType.Pinned);
            GCHandle hTag = GCHandle.Alloc(tag16, GCHandleType.Pinned);
            // A default handle reports IsAllocated false, so finally frees it only when AAD was
            // pinned.
            GCHandle hAad = default(GCHandle);
            try
            {
                var info = new BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO
                {
                    cbSize = Marshal.SizeOf(typeof(BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO)),
                    dwInfoVersion = 1,
                    pbNonce = Marshal.UnsafeAddrOfPinnedArrayElement(nonce, 0),
                    cbNonce = nonce.Length,
                    pbTag = Marshal.UnsafeAddrOfPinnedArrayElement(tag16, 0),
                    cbTag = tag16.Length
                };
                // An empty AAD array is treated the same as null.
                if (aad != null && aad.Length > 0)
                {
                    hAad = GCHandle.Alloc(aad, GCHandleType.Pinned);
                    info.pbAuthData = Marshal.UnsafeAddrOfPinnedArrayElement(aad, 0);
                    info.cbAuthData = aad.Length;
                }
                else { info.pbAuthData = IntPtr.Zero; info.cbAuthData = 0; }
                // No MAC context and zero flags make this a single one-shot call, so the tag is
                // complete when it returns.
                info.pbMacContext = IntPtr.Zero;
                info.cbMacContext = 0;
                info.cbAAD = 0;
                info.cbData = (ulong)plaintext.Length;
                info.dwFlags = 0;

                int outLen;
                // The IV is passed as null because GCM takes its nonce through info.
                int st = BCryptEncrypt(_hKey, plaintext, plaintext.Length, ref info, null, 0, ciphertext, ciphertext.Length, out outLen, 0);
                if (st != 0) throw new CryptographicException("BCryptEncrypt 失败: " + st);
                if (outLen != ciphertext.Length) Array.Resize(ref ciphertext, outLen);
            }
            finally
            {
                if (hAad.IsAllocated) hAad.Free();
                hTag.Free();
                hNonce.Free();
            }
        }

        /// <summary>
        /// 释放底层 CNG 句柄/密钥对象并清理缓存密钥内存。
        /// </summary>
        public void Dispose()
        {
            // Handles are zeroed even if the native call throws, so a second Dispose is harmless.
            // The key is destroyed before the provider closes and before its buffer is cleared.
            try { if (_hKey != IntPtr.Zero) BCryptDestroyKey(_hKey); } catch { }
            finally { _hKey = IntPtr.Zero; }
            try { if (_hAlg != IntPtr.Zero) BCryptCloseAlgorithmProvider(_hAlg, 0); } catch { }
            finally { _hAlg = IntPtr.Zero; }
            if (_keyObj != null) Array.Clear(_keyObj, 0, _keyObj.Length);
        }
    }

    /// <summary>
    /// 简易 PEM 公钥加载器/解析器，支持 PKCS#8（BEGIN PUBLIC KEY）与 PKCS#1（BEGIN RSA PUBLIC KEY）。
    /// 返回 RSAParameters（Modulus/Exponent）。
    /// </summary>
    internal static class PemPublicKeyLoader
    {
        /// <summary>
        /// 从 PEM（PKCS#1 或 PKCS#8 公钥）加载 <see cref="RSAParameters"/> 参数集。
        /// 自动剥离前导 0（保证 Modulus 正确长度）。
        /// </summary>
        /// <param name="pem">PEM 文本。</param>
        /// <returns>RSA 公钥参数。</returns>
        /// <exception cref="NotSupportedException">PEM 不是可识别的公钥格式。</exception>
        public static RSAParameters LoadRsaParametersFromPem(string pem)
        {
            // A null argument throws here. Only the first matching section is decoded.
            pem = pem.Trim();
            if (pem.Contains("BEGIN RSA PUBLIC KEY"))
            {
                var der = ReadBase64Section(pem, "BEGIN RSA PUBLIC KEY", "END RSA PUBLIC KEY");
                return ParsePkcs1PublicKey(der);
            }
            else if (pem.Contains("BEGIN PUBLIC KEY"))
            {
                var der = ReadBase64Section(pem, "BEGIN PUBLIC KEY", "END PUBLIC KEY");
                return ParseSpkiPublicKey(der);
            }
            throw new NotSupportedException("仅支持 'BEGIN PUBLIC KEY' 或 'BEGIN RSA PUBLIC KEY' PEM");
        }

        /// <summary>
        /// 从 PEM 文本中定位并解码 Base64 段落为 DER 字节。
        /// </summary>
        /// <param name="pem">完整 PEM 文本。</param>
        /// <param name="begin">起始标记（不含分隔符）。</param>
        /// <param name="end">结束标记（不含分隔符）。</param>
        /// <returns>DER 字节数组。</returns>
        /// <exception cref="FormatException">PEM 边界无效或 Base64 解码失败。</exception>
        private static byte[] ReadBase64Section(string pem, string begin, string end)
        {
            // Both markers are searched from the start of the text, and the end marker must come
            // after the begin marker.
            int s = pem.IndexOf("-----" + begin + "-----", StringComparison.Ordinal);
            int e = pem.IndexOf("-----" + end + "-----", StringComparison.Ordinal);
            if (s < 0 || e < 0 || e <= s) throw new FormatException("PEM 边界无效");
            int bodyStart = s + ("-----" + begin + "-----").Length;
            string body = pem.Substring(bodyStart, e - bodyStart)
                             .Replace("\r", "").Replace("\n", "").Replace(" ", "").Trim();
            return Convert.FromBase64String(body);
        }

        /// <summary>
        /// 解析 PKCS#1 RSAPublicKey：SEQUENCE (modulus INTEGER, publicExponent INTEGER)。
        /// </summary>
        /// <param name="der">PKCS#1 RSAPublicKey DER 字节。</param>
        /// <returns>RSA 公钥参数。</returns>
        /// <exception cref="FormatException">ASN.1 结构错误。</exception>
        private static RSAParameters ParsePkcs1PublicKey(byte[] der)
        {
            int offset = 0;
            // PKCS#1 fixes the order: modulus first, then exponent.
            ReadAsn1Tag(der, ref offset, 0x30); // SEQUENCE
            ReadAsn1Length(der, ref offset);
            var n = ReadAsn1Integer(der, ref offset);
            var e = ReadAsn1Integer(der, ref offset);
            var pp = new RSAParameters
            {
                Modulus = n,
                Exponent = e
            };
            // Only the modulus is normalized; the exponent keeps its bytes as read.
            NormalizeUnsigned(ref pp.Modulus);
            return pp;
        }

        /// <summary>
        /// 解析 SubjectPublicKeyInfo（PKCS#8 公钥）：SEQUENCE { algId, BIT STRING(pubkey) }。
        /// 其中 pubkey 是 PKCS#1 RSAPublicKey。
        /// </summary>
        /// <param name="der">SubjectPublicKeyInfo DER 字节。</param>
        /// <returns>RSA 公钥参数。</returns>
        /// <exception cref="FormatException">ASN.1 结构错误。</exception>
        private static RSAParameters ParseSpkiPublicKey(byte[] der)
        {
            int offset = 0;
            // SEQUENCE
            ReadAsn1Tag(der, ref offset, 0x30);
            ReadAsn1Length(der, ref offset);
            // AlgorithmIdentifier SEQUENCE
            ReadAsn1Tag(der, ref offset, 0x30);
            ReadAsn1Length(der, ref offset);
            // OID (跳过具体 OID 值，用长度跳过)
            ReadAsn1Tag(der, ref offset, 0x06);
            int oidLen = ReadAsn1Length(der, ref offset);
            // The OID content is skipped unread, so the algorithm is not compared.
            offset += oidLen;
            // 可选参数（NULL）
            if (offset < der.Length && der[offset] == 0x05)
            {
                ReadAsn1Tag(der, ref offset, 0x05);
                int nullLen = ReadAsn1Length(der, ref offset);
                offset += nullLen; // 0
            }
            // BIT STRING
            ReadAsn1Tag(der, ref offset, 0x03);
            int bitLen = ReadAsn1Length(der, ref offset);
            // BIT STRING content begins with an unused-bits count byte, which comes before the
            // embedded RSAPublicKey.
            offset += 1; // unused bits 字节（通常为 0）
            int innerStart = offset;
            // 内部应该是 PKCS#1 RSAPublicKey
            int inner = innerStart;
            ReadAsn1Tag(der, ref inner, 0x30); // SEQUENCE
            ReadAsn1Length(der, ref inner);
            var n = ReadAsn1Integer(der, ref inner);
            var e = ReadAsn1Integer(der, ref inner);
            var pp = new RSAParameters
            {
                Modulus = n,
                Exponent = e
            };
            NormalizeUnsigned(ref pp.Modulus);
            return pp;
        }

        /// <summary>
        /// 校验并前进一个 ASN.1 TLV 的 Tag 字段。
        /// </summary>
        /// <param name="der">DER 字节缓冲。</param>
        /// <param name="offset">当前偏移量（前进）。</param>
        /// <param name="expectedTag">期望 Tag 值。</param>
        /// <exception cref="FormatException">Tag 不匹配或越界。</exception>
        private static void ReadAsn1Tag(byte[] der, ref int offset, byte expectedTag)
        {
            if (offset >= der.Length || der[offset] != expectedTag)
                throw new FormatException("ASN.1 结构错误或不支持的密钥格式");
            offset++;
        }

        /// <summary>
        /// 读取 ASN.1 长度字段（短格式/长格式）。
        /// </summary>
        /// <param name="der">DER 字节缓冲。</param>
        /// <param name="offset">当前偏移量（前进）。</param>
        /// <returns>字段长度。</returns>
        /// <exception cref="FormatException">长度字段不支持/越界。</exception>
        private static int ReadAsn1Length(byte[] der, ref int offset)
        {
            if (offset >= der.Length) throw new FormatException("ASN.1 长度超界");
            int first = der[offset++];
            // Short form holds lengths up to 127. Long form example: 0x82 0x01 0x0A gives n=2 and
            // length 0x010A = 266.
            if ((first & 0x80) == 0) return first;
            // 支持 1~4 字节长度
            int n = first & 0x7F;
            if (n == 0 || n > 4) throw new FormatException("ASN.1 长度字段不支持");
            int len = 0;
            for (int i = 0; i < n; i++) len = (len << 8) | der[offset++];
            return len;
        }

        /// <summary>
        /// 读取 ASN.1 INTEGER 字段并返回其内容字节（可能包含前导 0）。
        /// </summary>
        /// <param name="der">DER 字节缓冲。</param>
        /// <param name="offset">当前偏移量（前进）。</param>
        /// <returns>INTEGER 内容字节。</returns>
        /// <exception cref="FormatException">ASN.1 INTEGER 越界。</exception>
        private static byte[] ReadAsn1Integer(byte[] der, ref int offset)
        {
            ReadAsn1Tag(der, ref offset, 0x02); // INTEGER
            int len = ReadAsn1Length(der, ref offset);
            // Guards the copy, so a truncated INTEGER throws FormatException.
            if (offset + len > der.Length) throw new FormatException("ASN.1 INTEGER 越界");
            var val = new byte[len];
            Buffer.BlockCopy(der, offset, val, 0, len);
            offset += len;
            return val;
        }
		
		// ====== 安全挂钩（反逆向）总控 ====== 
		/// <summary>
        /// 取得/创建 AppDomain 级单例 Hook（失败返回 null，不影响主流程）。
        /// </summary>
		private static HardenedReverseEngineeringHook GetOrCreateReHook()
		{
			try
			{
				// The AppDomain data slot keeps one instance per AppDomain, and every caller
				// reuses it.
				const string key = "SA_REHOOK_SINGLETON"; // 避免与第三方冲突，用唯一键
				var h = AppDomain.CurrentDomain.GetData(key) as HardenedReverseEngineeringHook;
				if (h != null) return h;

				// 依环境变量调节强度：mild / normal / aggressive
				var lvl = (Environment.GetEnvironmentVariable("SA_HARDEN_LEVEL") ?? "")
						  .Trim().ToLowerInvariant();
				HardenedReverseEngineeringHook.Level L = HardenedReverseEngineeringHook.Level.Normal;
				if (lvl == "mild") L = HardenedReverseEngineeringHook.Level.Mild;
				else if (lvl == "aggressive") L = HardenedReverseEngineeringHook.Level.Aggressive;

				h = new HardenedReverseEngineeringHook(L);
				AppDomain.CurrentDomain.SetData(key, h);
				return h;
			}
			catch { return null; }
		}

		// 小工具：统一的安全挂钩调用（捕获任何异常）
        /// <summary>
        /// 安全触发挂钩：任意异常都吞掉；存在挂钩时 null 的 tap 统一为零长度数组。
        /// </summary>
		private static void TryHookTap(string op, int size, ref byte[] tap, int dbgScore)
		{
			try
			{
				// Without a hook, tap is returned untouched and may stay null. With one, null
				// becomes an empty array, and the hook may replace the array.
				var h = GetOrCreateReHook();
				if (h == null) return;
				if (tap == null) tap = new byte[0];          // 统一成非 null
				h.OnIntercept(op, size, dbgScore, ref tap);   // ref 传递，允许挂钩修改 tap 内容
			}
			catch
			{
				// 任意挂钩逻辑异常都不影响主流程
			}
		}
		
		/// <summary>
        /// 去除 ASN.1 INTEGER 可能带来的前导 0 字节（保证 Modulus 定长正确）。
        /// </summary>
        /// <param name="v">INTEGER 字节（起始可能有 0）。</param>
        private static void NormalizeUnsigned(ref byte[] v)
        {
            // ASN.1 定长/前导0 处理
            if (v.Length > 1 && v[0] == 0)
            {
                // DER adds one 0x00 byte when the top bit is set, so a 2048-bit modulus read as
                // 257 bytes becomes 256. Only one byte is removed, and a single-byte value is left
                // alone.
                var t = new byte[v.Length - 1];
                Buffer.BlockCopy(v, 1, t, 0, t.Length);
                v = t;
            }
        }
    }
}
