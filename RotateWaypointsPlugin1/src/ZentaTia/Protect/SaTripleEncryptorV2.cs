using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace ZentaTia.Protect
{
    /// <summary>
    /// SaTripleEncryptorV2（量子纠缠三层加密 V2）
    ///
    /// 1) AAD：Version + AlgId + HWID + AuthSigHash + SelfCheck + AntiDebugScore(int)
    ///    - self_check 和 score 都在 AAD 里
    /// 2) 明文帧 + 填充 padding：4B 真实长度 + padding 随机数据
    ///    - padding 大小由 seed+HWID+anchors 派生
    ///    - 固定长度桶（1024/2048/4096/8192）
    /// 3) 最终层使用 BCrypt AES-GCM
    /// </summary>
    internal static class SaTripleEncryptorV2
    {
        /// <summary>
        /// 构造协议 v2 的加密数据包。
        /// </summary>
        internal static byte[] Encrypt(
            byte[] plain, byte[] anchors, byte[] hwid32,
            RSA devRsa,
            byte[] authSigHash32, byte[] authSigRaw)
        {
            // 生成密钥块 R，分两路 KDF
            byte[] qtBase = SaProtectionRuntime.Sha256(anchors);
            // The seed is the only fresh secret in each call. It keys R together with the anchors
            // hash and also picks the padding size, so it is zeroed only after the key vector has
            // been built.
            byte[] seed = Random(32);
            byte[] R = HmacSha256(qtBase, seed);
            // The distinct info labels give two independent 32-byte keys from one R, and each
            // expansion needs only a single HMAC block.
            byte[] kEnc0 = HkdfExpand(R, "enc", 32);
            byte[] kEnt0 = HkdfExpand(R, "qent", 32);
            ZeroBytes(R);

            // 第一层：带填充的明文帧
            byte[] framed = BuildFramedPlaintext(plain, seed, anchors, hwid32);

            // 第二层量子纠缠
            byte[] l2Ct = new byte[framed.Length];
            // The output is exactly as long as the framed plaintext, so the ciphertext length
            // shows only the padded size, not the real payload length.
            QEntangleV2(framed, kEnt0, anchors, l2Ct);
            ZeroBytes(framed);

            // 第三层（最终）AES-GCM-256  ==================== 第三层 ====================
            // 生成独立 nonce（每次请求强制唯一）
            byte[] nonce = Random(12);
            // 读自检计数器并绑定 AAD
            int selfCheck = 0;
            // If the native self-check throws, 0 is bound into the AAD instead and encryption
            // still goes ahead.
            try { selfCheck = SaNative.SA_SelfCheck(); } catch { }
            byte[] aad = BuildAadV2(hwid32, authSigHash32, selfCheck, SaProtectionRuntime.GetAntiDebugScoreSafe());
            // The AAD itself is never written out. Only the first 16 bytes of its SHA-256 are, so
            // the same 72 bytes have to be rebuilt to check the tag.
            byte[] aadHash = Trunc16(SaProtectionRuntime.Sha256(aad));

            // The GCM call fills this buffer, and it is written into the header ahead of the
            // ciphertext.
            byte[] tag = new byte[16];
            // AEAD 加密需要 aad，以实现协议绑定。
            byte[] ct1 = AesGcmEncrypt_Cng(kEnc0, nonce, l2Ct, aad, tag);
            ZeroBytes(l2Ct);

            // 打包 RSA 封装段：seed || kEnc || kEnt，共 96 字节
            byte[] keyVec = new byte[3 * 32];
            // The layout is seed at offset 0, the encryption key at 32 and the entangle key at 64.
            Buffer.BlockCopy(seed, 0, keyVec, 0, 32);
            Buffer.BlockCopy(kEnc0, 0, keyVec, 32, 32);
            Buffer.BlockCopy(kEnt0, 0, keyVec, 64, 32);
            ZeroBytes(seed); ZeroBytes(kEnc0); ZeroBytes(kEnt0);

            // OAEP-SHA256 allows at most k − 66 bytes for a k-byte modulus, so the 96-byte vector
            // needs a modulus of at least 162 bytes. A 2048-bit key gives 256 bytes of ek.
            byte[] ek = devRsa.Encrypt(keyVec, RSAEncryptionPadding.OaepSHA256);
            ZeroBytes(keyVec);

            byte[] sigBytesInEnv = new byte[12];
            // Only the first 12 bytes of the auth signature hash go into the envelope.
            Buffer.BlockCopy(authSigHash32, 0, sigBytesInEnv, 0, 12);

            // 生成最终协议格式（使用 BinaryWriter 保证字节序）
            using (var ms = new MemoryStream())
            using (var bw = new BinaryWriter(ms))
            {
                // BinaryWriter always writes little-endian. The fixed header before ek is 60
                // bytes: magic 4, version 2, algorithm 2, nonce 12, tag 16, three lengths 8 and
                // aadHash 16. Magic, version and algorithm must match the first 8 bytes that
                // BuildAadV2 writes.
                bw.Write(1111839555u);                // 4B magic
                bw.Write((ushort)2);                  // 2B ver = 2
                bw.Write((ushort)7);                  // 2B algo = 7, 第三层 AES-256-GCM

                bw.Write(nonce);                      // 12B 随机数
                bw.Write(tag);                        // 16B GCM tag
                bw.Write((ushort)ek.Length);          // 2B ek len
                bw.Write((ushort)sigBytesInEnv.Length); // 2B signature len（截断存储 12B）
                bw.Write((uint)ct1.Length);           // 4B ct1 len

                bw.Write(aadHash);                    // 16B aadHash
                bw.Write(ek);                         // RSA 封装的密钥
                bw.Write(sigBytesInEnv);
                // ct1 comes last, so its stored length marks the end of the envelope.
                bw.Write(ct1);

                return ms.ToArray();
            }
        }

        // 构造 AAD（V2），将 Env/HWID/Sig/自检结果/反调试分数统一绑定。
        private static byte[] BuildAadV2(byte[] hwid32, byte[] authHash32, int selfCheck, int antiDebugScore)
        {
            // The layout is fixed at 72 bytes: 0–7 magic, version and algorithm; 8–39 the HWID;
            // 40–55 the first half of SHA-256(authHash32); 56–71 the first half of
            // SHA-256(selfCheck || antiDebugScore). hwid32 must hold at least 32 bytes.
            byte[] o = new byte[72];
            // BitConverter uses machine byte order, which is little-endian on Windows and so
            // matches the BinaryWriter header.
            Buffer.BlockCopy(BitConverter.GetBytes(1111839555u), 0, o, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes((ushort)2), 0, o, 4, 2);
            Buffer.BlockCopy(BitConverter.GetBytes((ushort)7), 0, o, 6, 2);
            Buffer.BlockCopy(hwid32, 0, o, 8, 32);
            byte[] h = SaProtectionRuntime.Sha256(authHash32);
            Buffer.BlockCopy(h, 0, o, 40, 16);
            ZeroBytes(h);
            // Both counters are hashed together, so a change in either one changes the AAD and
            // therefore the tag.
            byte[] m = new byte[8];
            Buffer.BlockCopy(BitConverter.GetBytes(selfCheck), 0, m, 0, 4);
            Buffer.BlockCopy(BitConverter.GetBytes(antiDebugScore), 0, m, 4, 4);
            byte[] mh = SaProtectionRuntime.Sha256(m);
            Buffer.BlockCopy(mh, 0, o, 56, 16);
            ZeroBytes(m);
            ZeroBytes(mh);
            return o;
        }

        /// <summary>构造带填充的明文帧（P_len || P || Padding）。</summary>
        private static byte[] BuildFramedPlaintext(byte[] P, byte[] seed, byte[] anchors, byte[] hwid32)
        {
            int realLen = P.Length;

            // 填充大小派生
            byte[] addr = new byte[seed.Length + 32 + anchors.Length];
            // Because the seed is fresh, hashing seed, HWID and anchors makes the bucket and the
            // extra padding vary from call to call.
            Buffer.BlockCopy(seed, 0, addr, 0, seed.Length);
            Buffer.BlockCopy(hwid32, 0, addr, seed.Length, 32);
            Buffer.BlockCopy(anchors, 0, addr, seed.Length + 32, anchors.Length);
            byte[] addrHash = SaProtectionRuntime.Sha256(addr);
            ZeroBytes(addr);
            // The two low bits of byte 0 pick the bucket, and byte 1 mod 8 adds 0–7 extra 64-byte
            // chunks.
            int choice = addrHash[0] & 0x03;           // 0..3 → 1024/2048/4096/8192
            int[] buckets = { 1024, 2048, 4096, 8192 };
            int bucket = buckets[choice];
            int padChunks = (addrHash[1] & 0xFF) % 8;  // 0..7
            int padAlign = 64;
            int padBase = padChunks * padAlign;
            int lenWithHdr = 4 + realLen;
            // The length is rounded up to a multiple of the bucket, then the extra chunks are
            // added. Example: a 100-byte payload with bucket 1024 and 3 chunks gives 104 rounded
            // up to 1024, plus 192, for 1216 bytes and 1112 bytes of padding.
            int targetLen = (((lenWithHdr + bucket - 1) / bucket) * bucket) + padBase;
            // At least 16 pad bytes are kept. A 1020-byte payload in bucket 1024 with no extra
            // chunks lands exactly on 1024, so 64 bytes are added for a total of 1088. An empty
            // payload still yields bucket plus extra bytes.
            if (targetLen - lenWithHdr < 16)
                targetLen += padAlign;
            int padLen = targetLen - lenWithHdr;
            if (padLen < 0) padLen = 0;

            byte[] outB = new byte[lenWithHdr + padLen];
            // The real length is prefixed in machine byte order so the padding can be stripped
            // after decryption.
            Buffer.BlockCopy(BitConverter.GetBytes(realLen), 0, outB, 0, 4);
            Buffer.BlockCopy(P, 0, outB, 4, realLen);
            if (padLen > 0)
            {
                byte[] pad = Random(padLen);
                Buffer.BlockCopy(pad, 0, outB, 4 + realLen, padLen);
                ZeroBytes(pad);
            }
            return outB;
        }

        /// <summary>
        /// Q-Entangle v2：按 16 字节块处理，每块的密钥流由
        /// HMAC-SHA256(kEnt, round || SHA256(anchors) || feedback) 生成，
        /// 块内字节两两混合，并把混合结果作为下一对字节的 feedback。
        /// </summary>
        private static void QEntangleV2(byte[] src, byte[] kEnt, byte[] anchors, byte[] dst)
        {
            // Blocks of 16 bytes are processed in order. The feedback byte chains into the next
            // HMAC input, so blocks cannot be handled independently or out of order.
            if (dst.Length != src.Length) throw new ArgumentException("长度不匹配");

            byte[] anchorsSha32 = SaProtectionRuntime.Sha256(anchors);

            using (var h = new HMACSHA256(kEnt))
            {
                int pos = 0;
                int round = 0;

                // 跨块 feedback
                byte feedback = 0;

                while (pos < src.Length)
                {
                    // The round counter takes 8 bytes in machine order, and the message is round
                    // || SHA-256(anchors) || feedback, 41 bytes in all.
                    byte[] roundBytes = BitConverter.GetBytes((long)round);
                    byte[] msg = new byte[roundBytes.Length + anchorsSha32.Length + 1];
                    Buffer.BlockCopy(roundBytes, 0, msg, 0, roundBytes.Length);
                    Buffer.BlockCopy(anchorsSha32, 0, msg, roundBytes.Length, anchorsSha32.Length);
                    msg[msg.Length - 1] = feedback;
                    byte[] ks = h.ComputeHash(msg);
                    ZeroBytes(msg);

                    // A short final block is zero-filled to 16 bytes for mixing, but only take
                    // bytes are written back.
                    int take = Math.Min(16, src.Length - pos);
                    byte[] block = new byte[16];

                    for (int i = 0; i < take; i++) block[i] = src[pos + i];

                    // Each pair becomes x' = x + y + k0 and y' = x + feedback + k1 mod 256, and
                    // feedback becomes x' ^ y'. Only keystream bytes 0–15 are read.
                    for (int idx = 0; idx < 16; idx += 2)
                    {
                        byte x = block[idx];
                        byte y = idx + 1 < 16 ? block[idx + 1] : (byte)0;
                        byte k0 = ks[idx % 32];
                        byte k1 = ks[(idx + 1) % 32];
                        byte mixA = (byte)((x + y + k0) & 0xFF);
                        byte mixB = (byte)((x + feedback + k1) & 0xFF);
                        block[idx] = mixA;
                        if (idx + 1 < 16) block[idx + 1] = mixB;
                        feedback = (byte)(mixB ^ mixA);
                    }

                    // 回传输出
                    for (int i = 0; i < take; i++) dst[pos + i] = block[i];

                    ZeroBytes(block);
                    ZeroBytes(ks);

                    round++;
                    pos += take;
                }
            }
            ZeroBytes(anchorsSha32);
        }

        // 清零辅助：用于移除临时密钥，防止残留。
        private static void ZeroBytes(byte[] b)
        {
            if (b == null) return;
            for (int i = 0; i < b.Length; i++) b[i] = 0;
        }

        // HMAC-SHA256 一次计算（helper）。
        private static byte[] HmacSha256(byte[] key, byte[] msg)
        {
            using (var h = new HMACSHA256(key))
                return h.ComputeHash(msg);
        }

        /// <summary>HKDF-Expand（HMAC-SHA256）。</summary>
        private static byte[] HkdfExpand(byte[] prk, string info, int len)
        {
            byte[] inf = Encoding.ASCII.GetBytes(info);
            byte[] o = new byte[len];
            // T starts empty and the counter byte starts at 1, so the first block is HMAC(prk,
            // info || 0x01). Each later block prefixes the previous one.
            byte[] t = new byte[0], c = { 1 };
            int done = 0;
            using (var h = new HMACSHA256(prk))
            {
                while (done < len)
                {
                    byte[] msg = new byte[t.Length + inf.Length + 1];
                    if (t.Length > 0) Buffer.BlockCopy(t, 0, msg, 0, t.Length);
                    if (inf.Length > 0) Buffer.BlockCopy(inf, 0, msg, t.Length, inf.Length);
                    msg[msg.Length - 1] = c[0];
                    t = h.ComputeHash(msg);
                    // Each round copies up to 32 bytes, so a length of 32 needs one round.
                    int chunk = Math.Min(t.Length, len - done);
                    Buffer.BlockCopy(t, 0, o, done, chunk);
                    done += chunk;
                    c[0]++;
                }
            }
            Array.Clear(t, 0, t.Length);
            return o;
        }

        // BCrypt AES-GCM 加密。
        private static byte[] AesGcmEncrypt_Cng(byte[] key32, byte[] nonce12, byte[] plain, byte[] aad, byte[] outTag16)
        {
            IntPtr hAlg = IntPtr.Zero, hKey = IntPtr.Zero;
            try
            {
                int rv = Cng.BCryptOpenAlgorithmProvider(out hAlg, Cng.ALG_AES, null, 0);
                if (rv != 0) throw new CryptographicException("BCryptOpenAlgorithmProvider:" + rv);

                // GCM 模式必须显式设置 ChainingModeGCM。
                byte[] name = System.Text.Encoding.Unicode.GetBytes(Cng.CHAIN_GCM);
                rv = Cng.BCryptSetProperty(hAlg, "ChainingMode", name, name.Length, 0);
                if (rv != 0) throw new CryptographicException("BCryptSetProperty:" + rv);

                int dw = 0;
                byte[] objLen = new byte[4];
                rv = Cng.BCryptGetProperty(hAlg, "ObjectLength", objLen, objLen.Length, ref dw, 0);
                if (rv != 0) throw new CryptographicException("BCryptGetProperty(ObjectLength):" + rv);

                // The key object buffer is sized from the ObjectLength the provider reports.
                byte[] keyObj = new byte[BitConverter.ToInt32(objLen, 0)];
                rv = Cng.BCryptGenerateSymmetricKey(hAlg, out hKey, keyObj, keyObj.Length, key32, key32.Length, 0);
                if (rv != 0) throw new CryptographicException("BCryptGenerateSymmetricKey:" + rv);

                byte[] outB = new byte[plain.Length];

                // Nonce, tag and AAD are copied into unmanaged memory. The tag is read back from
                // there after encryption and before Free releases it.
                var info = Cng.NewGcmInfo(nonce12, outTag16, aad);
                try
                {
                    rv = Cng.BCryptEncrypt(hKey, plain, plain.Length, ref info,
                                      null, 0,
                                      outB, outB.Length, out int pcb, 0);
                    if (rv != 0) throw new CryptographicException("BCryptEncrypt:" + rv);
                    if (outTag16 != null && info.pbTag != IntPtr.Zero)
                        Marshal.Copy(info.pbTag, outTag16, 0, outTag16.Length);
                    if (pcb != outB.Length) Array.Resize(ref outB, pcb);
                    return outB;
                }
                finally { Cng.Free(ref info); }
            }
            finally
            {
                // Handles are released in reverse order of creation, the key before the provider.
                if (hKey != IntPtr.Zero) Cng.BCryptDestroyKey(hKey);
                if (hAlg != IntPtr.Zero) Cng.BCryptCloseAlgorithmProvider(hAlg, 0);
            }
        }

        // BCrypt P/Invoke 声明用于 AES-GCM。
        private static class Cng
        {
            // 常量（与 bcrypt.h 对齐）
            internal const string BCRYPT = "bcrypt.dll";
            internal const string ALG_AES = "AES";
            internal const string CHAIN_GCM = "ChainingModeGCM";

            // 函数声明（仅保留本文件所需）
            [DllImport(BCRYPT, CharSet = CharSet.Unicode)] internal static extern int BCryptOpenAlgorithmProvider(out IntPtr phAlg, string pszAlgId, string pszImplementation, int dwFlags);
            [DllImport(BCRYPT)] internal static extern int BCryptCloseAlgorithmProvider(IntPtr hAlg, int dwFlags);
            [DllImport(BCRYPT, CharSet = CharSet.Unicode)] internal static extern int BCryptSetProperty(IntPtr hObject, string pszProperty, byte[] pbInput, int cbInput, int dwFlags);
            [DllImport(BCRYPT, CharSet = CharSet.Unicode)] internal static extern int BCryptGetProperty(IntPtr hObject, string pszProperty, byte[] pbOutput, int cbOutput, ref int pcbResult, int dwFlags);
            [DllImport(BCRYPT)] internal static extern int BCryptGenerateSymmetricKey(IntPtr hAlg, out IntPtr phKey, byte[] pbKeyObject, int cbKeyObject, byte[] pbSecret, int cbSecret, int dwFlags);
            [DllImport(BCRYPT)] internal static extern int BCryptDestroyKey(IntPtr hKey);
            [DllImport(BCRYPT)] internal static extern int BCryptEncrypt(IntPtr hKey, byte[] pbInput, int cbInput, ref BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO pPaddingInfo, byte[] pbIV, int cbIV, byte[] pbOutput, int cbOutput, out int pcbResult, int dwFlags);

            // AES-GCM 认证加密参数结构，指针成员由 NewGcmInfo 分配、Free 释放。
            internal struct BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO
            {
                /// <summary>
                /// Field order and widths must match the native structure because it is marshalled
                /// by reference. cbSize comes from Marshal.SizeOf.
                /// </summary>
                public int cbSize;
                public int dwInfoVersion;
                public IntPtr pbNonce;
                public int cbNonce;
                public IntPtr pbAuthData;     // 可选 AAD
                public int cbAuthData;
                public IntPtr pbTag;
                public int cbTag;             // 16
                /// <summary>
                /// The MAC context stays zero and dwFlags is 0, so each encryption is a single
                /// unchained call.
                /// </summary>
                public IntPtr pbMacContext;
                public int cbMacContext;
                public int cbAAD;
                public long cbData;
                public int dwFlags;
            }

            internal static BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO NewGcmInfo(byte[] nonce, byte[] tag, byte[] aad)
            {
                var info = new BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO
                {
                    cbSize = Marshal.SizeOf(typeof(BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO)),
                    dwInfoVersion = 1,
                    cbNonce = nonce != null ? nonce.Length : 0,
                    cbTag = tag != null ? tag.Length : 0,
                    cbAuthData = aad != null ? aad.Length : 0
                };
                // If an allocation fails, blocks already allocated are freed before rethrowing.
                try
                {
                    if (nonce != null)
                    { info.pbNonce = Marshal.AllocHGlobal(nonce.Length); Marshal.Copy(nonce, 0, info.pbNonce, nonce.Length); }
                    if (tag != null)
                    { info.pbTag = Marshal.AllocHGlobal(tag.Length); Marshal.Copy(tag, 0, info.pbTag, tag.Length); }
                    // An empty AAD leaves pbAuthData zero, with cbAuthData 0.
                    if (aad != null && aad.Length > 0)
                    { info.pbAuthData = Marshal.AllocHGlobal(aad.Length); Marshal.Copy(aad, 0, info.pbAuthData, aad.Length); }
                    return info;
                }
                catch { Free(ref info); throw; }
            }

            internal static void Free(ref BCRYPT_AUTHENTICATED_CIPHER_MODE_INFO info)
            {
                // Pointers are reset to zero, so calling Free twice does no harm.
                if (info.pbNonce != IntPtr.Zero) { Marshal.FreeHGlobal(info.pbNonce); info.pbNonce = IntPtr.Zero; }
                if (info.pbTag != IntPtr.Zero) { Marshal.FreeHGlobal(info.pbTag); info.pbTag = IntPtr.Zero; }
                if (info.pbAuthData != IntPtr.Zero) { Marshal.FreeHGlobal(info.pbAuthData); info.pbAuthData = IntPtr.Zero; }
            }
        }

        // 生成加密安全随机数（用于 seed/nonce/padding）。
        private static byte[] Random(int n) { var b = new byte[n]; using (var r = new RNGCryptoServiceProvider()) r.GetBytes(b); return b; }
        // 从 SHA256 结果中截取前 16B（用于 aadHash）。
        private static byte[] Trunc16(byte[] x) { var y = new byte[16]; Buffer.BlockCopy(x, 0, y, 0, 16); return y; }
    }
}
