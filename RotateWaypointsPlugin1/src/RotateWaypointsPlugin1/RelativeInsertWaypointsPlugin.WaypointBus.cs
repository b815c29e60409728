/*
 * Parses sealed waypoint frames back into WaypointSnapshot lists and keeps a shared bus that
 * stores the latest list and notifies subscribers. UnsealWaypoints checks a magic number and a
 * version. Version 1 carries plain records. Version 3 carries a record block that is authenticated
 * with HMAC-SHA256 and encrypted with AES-256-CBC, using keys derived by HKDF from a master key
 * and the frame's salt. Both versions share one record layout and the same label fallbacks.
 * WaypointBus.Publish deep-copies incoming snapshots, swaps them in under a lock and raises two
 * events with that list, while Last hands out fresh copies.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RotateWaypointsPlugin1
{
    public partial class RelativeInsertWaypointsPlugin : MissionPlanner.Plugin.Plugin
    {
        private static partial class WaypointSeal
        {
            /// <summary>
            /// Throws on malformed, truncated, unsupported or tampered input instead of returning a
            /// partial list. Every frame starts with uint32 MAGIC and a uint16 version, and the
            /// 6-byte minimum below is exactly those two fields.
            /// </summary>
            public static List<WaypointSnapshot> UnsealWaypoints(byte[] blob)
            {
                if (blob == null || blob.Length == 0)
                {
                    throw new ArgumentException("密文为空", nameof(blob));
                }

                MemG.TouchAlloc("RIWP-Unseal-read", blob.Length);
                using (var ms = new System.IO.MemoryStream(blob))
                using (var br = new System.IO.BinaryReader(ms, System.Text.Encoding.UTF8, true))
                {
                    if (ms.Length < 6)
                    {
                        throw new System.FormatException("密文过短。");
                    }

                    var magic = br.ReadUInt32();
                    if (magic != MAGIC)
                    {
                        throw new System.FormatException("MAGIC 不匹配");
                    }

                    var ver = br.ReadUInt16();
                    if (ver == 1)
                    {
                        // The v1 body is an int32 count, then records of: byte isHome, int32
                        // index, three doubles (lat, lng, alt), int32 label length and UTF-8 label
                        // bytes, so each record takes at least 33 bytes.
                        var cnt = br.ReadInt32();
                        if (cnt < 0 || cnt > MAX_COUNT_V1)
                        {
                            throw new System.FormatException("航点数量不合法(v1)");
                        }

                        // Capacity is capped at 4096 so a large but in-range declared count does
                        // not preallocate up front; the list still grows to cnt entries if the
                        // data is there.
                        var list = new List<WaypointSnapshot>(Math.Min(cnt, 4096));
                        for (var i = 0; i < cnt; i++)
                        {
                            // Only guards the start of each record; a record cut short mid-field
                            // makes BinaryReader throw EndOfStreamException instead.
                            if (ms.Position >= ms.Length)
                            {
                                throw new System.IO.EndOfStreamException("v1 流提前结束");
                            }

                            var isHome = br.ReadByte() != 0;
                            var idx = br.ReadInt32();
                            var lat = br.ReadDouble();
                            var lng = br.ReadDouble();
                            var alt = br.ReadDouble();
                            var labLen = br.ReadInt32();
                            if (labLen < 0 || labLen > MAX_LABEL_BYTES_V1)
                            {
                                throw new System.FormatException("Label 长度非法(v1)");
                            }

                            var labBytes = br.ReadBytes(labLen);
                            // ReadBytes returns fewer bytes rather than throwing at the end of the
                            // stream, so the length has to be compared explicitly.
                            if (labBytes == null || labBytes.Length != labLen)
                            {
                                throw new System.IO.EndOfStreamException("Label 数据不足(v1)");
                            }

                            var lab = System.Text.Encoding.UTF8.GetString(labBytes);
                            // Home entries get Index -1 whatever was stored. An empty label falls
                            // back to "H (Home)" or to "航点 " plus the stored index, for example
                            // "航点 3".
                            list.Add(new WaypointSnapshot
                            {
                                IsHome = isHome,
                                Index = isHome ? -1 : idx,
                                Lat = lat,
                                Lng = lng,
                                Alt = alt,
                                Label = string.IsNullOrEmpty(lab)
                                    ? isHome ? "H (Home)" : "航点 " + idx
                                    : lab
                            });
                        }

                        MemG.SliceGc(64, 32);
                        return list;
                    }

                    if (ver != 3)
                    {
                        throw new System.NotSupportedException("不支持的帧版本: " + ver);
                    }

                    // After the version, v3 carries: uint16 algorithm id (must be 257), uint16
                    // salt length plus 16 salt bytes, and uint16 IV length plus 16 IV bytes.
                    // Everything after that is ciphertext followed by a 32-byte MAC.
                    var algo = br.ReadUInt16();
                    if (algo != 257)
                    {
                        throw new System.NotSupportedException("不支持的加密算法标识。");
                    }

                    var saltLen = br.ReadUInt16();
                    if (saltLen != 16)
                    {
                        throw new System.FormatException("salt 长度非法");
                    }

                    var salt = br.ReadBytes(saltLen);
                    if (salt == null || salt.Length != saltLen)
                    {
                        throw new System.IO.EndOfStreamException("salt 读取失败");
                    }

                    var ivLen = br.ReadUInt16();
                    if (ivLen != 16)
                    {
                        throw new System.FormatException("IV 长度非法");
                    }

                    var iv = br.ReadBytes(ivLen);
                    if (iv == null || iv.Length != ivLen)
                    {
                        throw new System.IO.EndOfStreamException("IV 读取失败");
                    }

                    var rem = ms.Length - ms.Position;
                    if (rem < 32)
                    {
                        throw new System.FormatException("密文缺少 MAC 尾部");
                    }

                    // rem is at least 32 here, so cipherLen is zero or more; for example, 80
                    // remaining bytes give 48 bytes of ciphertext and the 32-byte MAC.
                    var cipherLen = (int)rem - 32;
                    var cipher = br.ReadBytes(cipherLen);
                    var mac = br.ReadBytes(32);

                    // Rebuilds the header from the parsed fields so the MAC covers magic, version,
                    // algorithm id, salt and IV. Since each length was checked against a fixed
                    // value, this reproduces the 44 header bytes read (4+2+2+2+16+2+16).
                    byte[] header;
                    using (var hs = new System.IO.MemoryStream())
                    using (var hw = new System.IO.BinaryWriter(hs, System.Text.Encoding.UTF8, true))
                    {
                        hw.Write(magic);
                        hw.Write(ver);
                        hw.Write(algo);
                        hw.Write((ushort)saltLen);
                        hw.Write(salt);
                        hw.Write((ushort)ivLen);
                        hw.Write(iv);
                        hw.Flush();
                        header = hs.ToArray();
                    }

                    byte[] encKey = null;
                    byte[] macKey = null;
                    MemGeom.SmartPtr<BlobHolder> plain = null;
                    try
                    {
                        var master = GetMasterKeyOrThrow();
                        {
                            // One pseudorandom key from the salt and master key is expanded into
                            // two 32-byte keys under different info strings, so encryption and MAC
                            // use separate keys, and a different salt gives different keys for the
                            // same master.
                            var prk = HKDF_Extract(salt, master);
                            encKey = HKDF_Expand(prk, System.Text.Encoding.UTF8.GetBytes("RIWP:enc"), 32);
                            macKey = HKDF_Expand(prk, System.Text.Encoding.UTF8.GetBytes("RIWP:mac"), 32);
                            Zero(prk);
                        }

                        Zero(master);

                        byte[] macNow;
                        // The MAC runs over the header and then the ciphertext, and it is checked
                        // before any decryption, so a frame that fails authentication never
                        // reaches the AES padding step.
                        using (var hm = new System.Security.Cryptography.HMACSHA256(macKey))
                        {
                            hm.TransformBlock(header, 0, header.Length, null, 0);
                            hm.TransformFinalBlock(cipher, 0, cipher.Length);
                            macNow = hm.Hash;
                        }

                        var ok = FixedTimeEquals(macNow, mac);
                        Zero(macNow);
                        Zero(header);
                        if (!ok)
                        {
                            throw new System.Security.Cryptography.CryptographicException(
                                "MAC 校验失败，密文或头部被篡改。");
                        }

                        byte[] plainArr;
                        // AES-256 in CBC mode with PKCS7 padding and the frame's 16-byte IV; a
                        // padding mismatch makes TransformFinalBlock throw CryptographicException.
                        using (var aes = new System.Security.Cryptography.AesCryptoServiceProvider())
                        {
                            aes.Mode = System.Security.Cryptography.CipherMode.CBC;
                            aes.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
                            aes.KeySize = 256;
                            aes.BlockSize = 128;
                            aes.Key = encKey;
                            aes.IV = iv;
                            using (var dec = aes.CreateDecryptor())
                            {
                                plainArr = dec.TransformFinalBlock(cipher, 0, cipher.Length);
                            }
                        }

                        MemG.TouchAlloc("RIWP-Unseal-plain", plainArr.Length);
                        plain = MemGeom.Smart.Wrap(new BlobHolder(plainArr), plainArr.Length);

                        var limit = 4096;
                        List<WaypointSnapshot> list;
                        using (var ms2 = new System.IO.MemoryStream(plainArr))
                        using (var br2 = new System.IO.BinaryReader(ms2, System.Text.Encoding.UTF8, true))
                        {
                            // The plaintext starts with an int64 that is read and discarded, then
                            // an int32 count, hence the 12-byte minimum. Records then follow the
                            // v1 layout but are bounded by MAX_COUNT_V3 and MAX_LABEL_BYTES_V3.
                            if (ms2.Length < 12)
                            {
                                throw new System.FormatException("记录帧太短(v3)");
                            }

                            br2.ReadInt64();
                            var cnt = br2.ReadInt32();
                            if (cnt < 0 || cnt > MAX_COUNT_V3)
                            {
                                throw new System.FormatException("航点数量不合法(v3)");
                            }

                            list = new List<WaypointSnapshot>(Math.Min(cnt, limit));
                            for (var i = 0; i < cnt; i++)
                            {
                                if (ms2.Position >= ms2.Length)
                                {
                                    throw new System.IO.EndOfStreamException("v3 流提前结束");
                                }

                                var isHome = br2.ReadByte() != 0;
                                var idx = br2.ReadInt32();
                                var lat = br2.ReadDouble();
                                var lng = br2.ReadDouble();
                                var alt = br2.ReadDouble();
                                var labLen = br2.ReadInt32();
                                if (labLen < 0 || labLen > MAX_LABEL_BYTES_V3)
                                {
                                    throw new System.FormatException("Label 长度非法(v3)");
                                }

                                var labBytes = br2.ReadBytes(labLen);
                                if (labBytes == null || labBytes.Length != labLen)
                                {
                                    throw new System.IO.EndOfStreamException("Label 数据不足(v3)");
                                }

                                var lab = System.Text.Encoding.UTF8.GetString(labBytes);
                                list.Add(new WaypointSnapshot
                                {
                                    IsHome = isHome,
                                    Index = isHome ? -1 : idx,
                                    Lat = lat,
                                    Lng = lng,
                                    Alt = alt,
                                    Label = string.IsNullOrEmpty(lab)
                                        ? isHome ? "H (Home)" : "航点 " + idx
                                        : lab
                                });
                            }
                        }

                        // On the success path the buffers are passed to Zero and the wrapper is
                        // released here. plain is then cleared so the finally block does not
                        // release it a second time.
                        Zero(plainArr);
                        Zero(encKey);
                        Zero(macKey);
                        Zero(salt);
                        Zero(iv);
                        Zero(cipher);
                        Zero(mac);
                        plain?.Release();
                        plain = null;
                        MemG.SliceGc(64, 32);
                        return list;
                    }
                    finally
                    {
                        Zero(encKey);
                        Zero(macKey);
                        try
                        {
                            plain?.Release();
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Mutable record for one waypoint. Clone copies every property, and because Label is an
        /// immutable string the copy shares nothing mutable with its source.
        /// </summary>
        public class WaypointSnapshot
        {
            public bool IsHome { get; set; }

            public int Index { get; set; }

            public double Lat { get; set; }

            public double Lng { get; set; }

            public double Alt { get; set; }

            public string Label { get; set; }

            public WaypointSnapshot Clone()
            {
                return new WaypointSnapshot
                {
                    IsHome = IsHome,
                    Index = Index,
                    Lat = Lat,
                    Lng = Lng,
                    Alt = Alt,
                    Label = Label
                };
            }
        }


        /// <summary>
        /// One shared instance is exposed through Instance. _gate guards _last and the reads of
        /// both event fields.
        /// </summary>
        public sealed class WaypointBus
        {
            public static WaypointBus Instance { get; } = new WaypointBus();
            public event Action<IReadOnlyList<WaypointSnapshot>> OnChanged;
            /// <summary>
            /// Both events receive the same list on each Publish, and OnChanged is always invoked
            /// first.
            /// </summary>
            public event Action<IReadOnlyList<WaypointSnapshot>> WaypointsChanged;

            private readonly object _gate = new object();
            private List<WaypointSnapshot> _last = new List<WaypointSnapshot>();
            /// <summary>
            /// Volatile so a value set on one thread is seen by readers on other threads; nothing
            /// in this class sets it back to false.
            /// </summary>
            private volatile bool _passiveTapArmed;

            public IReadOnlyList<WaypointSnapshot> Last
            {
                get
                {
                    lock (_gate)
                    {
                        // Each read builds a new array of clones, so callers can change what they
                        // get without touching the stored list. Null entries come back as default
                        // snapshots.
                        return _last.Select(w => w == null ? new WaypointSnapshot() : w.Clone()).ToArray();
                    }
                }
            }

            public IReadOnlyList<WaypointSnapshot> GetLatestRef()
            {
                // Despite the name, this returns the same fresh copy that Last builds, not the
                // stored list.
                return Last;
            }

            public void ArmPassiveTap()
            {
                _passiveTapArmed = true;
            }

            public bool IsPassiveTapArmed
            {
                get { return _passiveTapArmed; }
            }

            public void Publish(IEnumerable<WaypointSnapshot> waypoints)
            {
                // Copying happens before the lock is taken. Null input publishes an empty list,
                // and null entries become default snapshots.
                var clone = new List<WaypointSnapshot>();
                if (waypoints != null)
                {
                    foreach (var w in waypoints)
                    {
                        clone.Add(w == null ? new WaypointSnapshot() : w.Clone());
                    }
                }

                Action<IReadOnlyList<WaypointSnapshot>> handlerOnChanged;
                Action<IReadOnlyList<WaypointSnapshot>> handlerWaypointsChanged;
                // The list swap and the capture of both handlers happen in one locked step. The
                // handlers are then invoked after the lock is released, so a slow subscriber does
                // not hold _gate against other threads.
                lock (_gate)
                {
                    _last = clone;
                    handlerOnChanged = OnChanged;
                    handlerWaypointsChanged = WaypointsChanged;
                }

                // Each event is guarded on its own, so an exception in an OnChanged subscriber
                // neither reaches the caller nor stops WaypointsChanged. Within one event, a
                // throwing subscriber still prevents later subscribers of that same event from
                // running.
                try
                {
                    // Subscribers receive the very list now stored as _last, not a copy, unlike
                    // readers of Last.
                    handlerOnChanged?.Invoke(clone);
                }
                catch
                {
                }

                try
                {
                    handlerWaypointsChanged?.Invoke(clone);
                }
                catch
                {
                }
            }
        }
    }
}
