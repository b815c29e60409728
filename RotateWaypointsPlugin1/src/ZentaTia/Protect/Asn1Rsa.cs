using System;
using System.Security.Cryptography;

namespace ZentaTia.Protect
{
    /// <summary>
    /// ASN.1 RSA 公钥解析（Asn1Rsa.cs）
    /// 
    /// 说明：本文件仅实现 PKCS#1 与 SubjectPublicKeyInfo（SPKI）两类常见公钥格式的解析，
    /// 采取显式边界检查与保守异常处理。
    /// </summary>
    internal static class Asn1Rsa
    {
        // 从 PKCS#1 DER 格式解析 RSA 公钥
        internal static bool ParsePkcs1PublicKey(byte[] der, out RSAParameters p)
        {
            p = default(RSAParameters);
            try
            {
                int idx = 0;
                // Any out-of-range read throws inside the try, so malformed input returns false
                // instead of an exception.
                if (!ReadTag(der, ref idx, 0x30)) return false;
                int seqLen = ReadLen(der, ref idx);
                if (!ReadTag(der, ref idx, 0x02)) return false;
                byte[] mod = ReadInt(der, ref idx);    // modulus
                if (!ReadTag(der, ref idx, 0x02)) return false;
                byte[] exp = ReadInt(der, ref idx);    // exponent
                p.Modulus = TrimLeadingZero(mod);
                p.Exponent = TrimLeadingZero(exp);
                return true;
            }
            catch { return false; }
        }

        // 从 SPKI DER 格式解析 RSA 公钥，将 BIT STRING 剥离后委托给内部 PKCS#1 解析。
        internal static bool ParseSpkiPublicKey(byte[] der, out RSAParameters p)
        {
            p = default(RSAParameters);
            try
            {
                int idx = 0;
                if (!ReadTag(der, ref idx, 0x30)) return false;
                int rootLen = ReadLen(der, ref idx);
                if (!ReadTag(der, ref idx, 0x30)) return false;
                int algLen = ReadLen(der, ref idx);
                // The AlgorithmIdentifier content is skipped by its length without being read.
                idx += algLen; // 跳过 AlgorithmIdentifier（不做解析）
                if (!ReadTag(der, ref idx, 0x03)) return false; // BIT STRING
                int bsLen = ReadLen(der, ref idx);
                if (bsLen < 1) return false;
                // 跳过 unused-bits 字节
                _ = der[idx];
                // Reading the unused-bits byte makes a buffer that ends here throw and return
                // false. The remaining bsLen − 1 bytes hold the PKCS#1 key.
                idx++;
                int remain = bsLen - 1;
                byte[] inner = new byte[remain];
                // BlockCopy throws if bsLen runs past the buffer, and the catch turns that into
                // false.
                Buffer.BlockCopy(der, idx, inner, 0, remain);
                return ParsePkcs1PublicKey(inner, out p);
            }
            catch { return false; }
        }

        // 解析下一个 TLV 之前的标签字节（0x30/0x02/0x03 等）。
        private static bool ReadTag(byte[] buf, ref int idx, byte expect)
        {
            if (idx >= buf.Length) return false;
            if (buf[idx] != expect) return false;
            idx++;
            return true;
        }

        // 解析 TLV 长度字段（支持 0x81..0x84 多字节长度）。
        private static int ReadLen(byte[] buf, ref int idx)
        {
            if (idx >= buf.Length) throw new IndexOutOfRangeException();
            int b = buf[idx++];
            // In short form, a byte below 0x80 is the length itself. In long form, 0x81–0x84
            // announce 1–4 big-endian bytes; for example 82 01 0A gives 266.
            if ((b & 0x80) == 0) return b;
            int n = b & 0x7F;
            if (n == 0 || n > 4) throw new FormatException("ASN.1 length too long");
            int len = 0;
            // A four-byte length above int.MaxValue comes out negative, so the allocation in
            // ReadInt throws and the caller returns false.
            for (int i = 0; i < n; i++) len = (len << 8) | buf[idx++];
            return len;
        }

        // 读取 INTEGER 内容并提取为 RSA 参数所需的字节序列。
        private static byte[] ReadInt(byte[] buf, ref int idx)
        {
            int len = ReadLen(buf, ref idx);
            byte[] o = new byte[len];
            Buffer.BlockCopy(buf, idx, o, 0, len);
            idx += len;
            return o;
        }

        // 去除 ASN.1 有符号整数造成的前导 0x00 字节（用于还原 RSA 模数/指数）。
        private static byte[] TrimLeadingZero(byte[] v)
        {
            // Only one 0x00 is removed, so a 257-byte modulus starting 00 C3 becomes 256 bytes. A
            // lone 0x00 stays as it is.
            if (v.Length > 1 && v[0] == 0x00)
            {
                byte[] o = new byte[v.Length - 1];
                Buffer.BlockCopy(v, 1, o, 0, o.Length);
                return o;
            }
            return v;
        }
    }
}
