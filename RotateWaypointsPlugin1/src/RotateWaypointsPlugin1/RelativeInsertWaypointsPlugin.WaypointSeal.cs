using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using MissionPlanner.Plugin;

namespace RotateWaypointsPlugin1
{
  public partial class RelativeInsertWaypointsPlugin : Plugin
  {
    private sealed partial class RiwpHostForm : Form
    {
      private sealed partial class FibonacciCardPanel : Panel
      {
        /// <summary>
        /// Computes a grid slot for every child control and stores it in _targets. With immediate
        /// true, children move at once; otherwise only new or collapsed children are placed, and
        /// the timer animates the rest through AnimateTick. The _layingOut flag makes any call made
        /// while a pass is running return at once, and a disposed panel is left alone.
        /// </summary>
        public void RecalculateTargets(bool immediate)
                                {
                                        if (_layingOut || IsDisposed)
                                                return;
                        
                                        _layingOut = true;
                                        try
                                        {
                                                int count = Controls.Count;
                                                // With no children, the panel collapses to zero
                                                // height and drops all targets, so AnimateTick has
                                                // nothing to move.
                                                if (count == 0)
                                                {
                                                        Height = 0;
                                                        _targets.Clear();
                                                        return;
                                                }
                        
                                                // Clamping to 1 keeps the divisions below working
                                                // when the panel has no width yet.
                                                int width = Math.Max(1, ClientSize.Width);
                                                int gap = RelativeInsertWaypointsPlugin.S(13);
                                                int wideGap = RelativeInsertWaypointsPlugin.S(21);
                                                int minimum = RelativeInsertWaypointsPlugin.S(320);
                        
                                                // The same gap is used horizontally and vertically,
                                                // and it switches to the wider value once the panel
                                                // reaches S(980).
                                                int column = width >= RelativeInsertWaypointsPlugin.S(980) ? wideGap : gap;
                                                // Columns are how many minimum-width cards fit with
                                                // gaps between them, capped at 3 and at least 1. For
                                                // example, with minimum 320 and gap 13, a width of
                                                // 700 gives 713 / 333 = 2.
                                                int columns =
                                                        Math.Max(1,
                                                                Math.Min(3,
                                                                        (width + column) /
                                                                        Math.Max(1, minimum + column)));

                        // Widths below S(1020) never get three columns, even when the formula
                        // above allows them.
                        if (columns >= 3 &&
                            width < RelativeInsertWaypointsPlugin.S(1020))
                        {
                            columns = 2;
                        }
                        
                                                // Likewise, widths below S(610) always use a single
                                                // column.
                                                if (columns >= 2 &&
                                                        width < RelativeInsertWaypointsPlugin.S(610))
                                                {
                                                        columns = 1;
                                                }
                        
                                                // 卡片数为 6 时：
                                                // 宽屏 3 列 -> 2 行
                                                // 中宽 2 列 -> 3 行
                                                // 窄屏 1 列 -> 6 行
                                                columns = Math.Max(1, Math.Min(columns, count));
                        
                                                // Card width splits the space left after the inner
                                                // gaps evenly. For example, width 1000 with 3
                                                // columns and gap 21 gives (1000 - 42) / 3 = 319,
                                                // and integer division drops the remainder.
                                                int cardWidth =
                                                        Math.Max(
                                                                1,
                                                                Math.Max(
                                                                        1,
                                                                        width - column * (columns - 1)
                                                                ) / columns);
                        
                                                // 宽高比约为 2.618：1。
                                                int cardHeight =
                                                        (int)Math.Round(cardWidth / 2.618033988749895);
                        
                                                // Height is width divided by 2.618, then clamped
                                                // between S(136) and S(166). The 319-wide card above
                                                // gives 122 before the clamp is applied.
                                                cardHeight =
                                                        Math.Max(
                                                                RelativeInsertWaypointsPlugin.S(136),
                                                                Math.Min(
                                                                        RelativeInsertWaypointsPlugin.S(166),
                                                                        cardHeight));                        
                                                // This is ceiling division: 6 cards in 2 columns
                                                // give 3 rows, and 7 cards give 4.
                                                int rows =
                                                        (count + columns - 1) / columns;
                        
                                                // The panel height covers every row plus only the
                                                // gaps between rows. For example, 3 rows of 150 with
                                                // gap 13 give 450 + 26 = 476.
                                                int totalHeight =
                                                        rows * cardHeight +
                                                        Math.Max(0, rows - 1) * column;
                        
                                                // Height is assigned only when it changes, which
                                                // avoids a needless resize.
                                                if (Height != totalHeight)
                                                        Height = totalHeight;
                        
                                                // Targets of controls no longer in the panel are
                                                // dropped. The keys are copied with ToArray first,
                                                // because removing from a dictionary while
                                                // enumerating it throws.
                                                HashSet<Control> liveControls =
                                                        new HashSet<Control>(Controls.Cast<Control>());

                                                foreach (Control stale in
                                                        _targets.Keys
                                                                .Where(c => !liveControls.Contains(c))
                                                                .ToArray())
                                                {
                                                        _targets.Remove(stale);
                                                }
                        
                                                for (int index = 0;
                                                        index < count;
                                                        index++)
                                                {
                                                        // Cards fill row by row in Controls order. With 2
                                                        // columns, index 5 lands at row 2, column 1.
                                                        int row = index / columns;
                                                        int col = index % columns;
                        
                                                        int x =
                                                                col * (cardWidth + column);

                                                        int y =
                                                                row * (cardHeight + column);
                        
                                                        // The last column takes whatever width remains, so
                                                        // integer-division leftovers leave no strip at the
                                                        // right edge. In the 1000-wide example, the third
                                                        // card starts at 680 and is 320 wide.
                                                        int w =
                                                                col == columns - 1
                                                                        ? Math.Max(1, width - x)
                                                                        : cardWidth;
                                                        int h = cardHeight;
                                                        Rectangle target =
                                                                new Rectangle(x, y, w, h);
                                                        Control child = Controls[index];
                                                        // Indexer assignment adds or replaces, so repeated
                                                        // passes keep exactly one entry per child.
                                                        _targets[child] = target;
                                                        // New or collapsed children (1 pixel or less in
                                                        // either dimension) snap straight into place instead
                                                        // of growing from nothing. Other children move only
                                                        // through the timer unless immediate is set.
                                                        if (immediate ||
                                                                child.Width <= 1 ||
                                                                child.Height <= 1)
                                                        {
                                                                child.Bounds = target;
                                                        }
                                                }

                                                // The timer is started only when idle, so an
                                                // animation already under way is not restarted.
                                                if (!immediate && !_timer.Enabled)
                                                {
                                                        _timer.Start();
                                                }
                                        }
                                        finally
                                        {
                                                _layingOut = false;
                                        }
                                }
                /// <summary>
                /// Moves each tracked control one Step closer to its target on every tick, and
                /// stops the timer once a tick finds every control at its target. Iterating a copy
                /// keeps enumeration valid if _targets changes during the loop. Null or disposed
                /// controls are skipped and never keep the timer running.
                /// </summary>
                private void AnimateTick(
        object sender,
        EventArgs e)
{
        bool moved = false;

        foreach (KeyValuePair<Control, Rectangle> pair in
                _targets.ToArray())
        {
                Control control = pair.Key;
                if (control == null || control.IsDisposed)
                        continue;

                Rectangle current = control.Bounds;
                Rectangle target = pair.Value;

                Rectangle next = new Rectangle(
                        Step(current.X, target.X),
                        Step(current.Y, target.Y),
                        Step(current.Width, target.Width),
                        Step(current.Height, target.Height));

                // moved stays false only when every next rectangle equals its target, so the final
                // tick still writes the exact target bounds before the timer stops.
                if (next != target)
                        moved = true;

                control.Bounds = next;
        }

        if (!moved)
                _timer.Stop();
}

/// <summary>
/// Eases one coordinate by about 24% of the remaining distance, moving at least 1 pixel, and lands
/// exactly on the target once within 1. For example, from 0 toward 100 the values go 24, 42, 56 and
/// so on; a remaining gap of 2 rounds to 0 movement and is forced to 1.
/// </summary>
private static int Step(int current, int target)
{
        int delta = target - current;

        if (Math.Abs(delta) <= 1)
                return target;

        int movement = (int)Math.Round(delta * 0.24);
        if (movement == 0)
                movement = delta > 0 ? 1 : -1;

        return current + movement;
}
}
        /// <summary>
        /// A panel that paints itself in a single double-buffered pass and repaints its whole area
        /// on every resize.
        /// </summary>
        private sealed class SkinPanel : Panel
        {
          public SkinPanel()
        {
          SetStyle(
                                  ControlStyles.UserPaint |
                                  ControlStyles.AllPaintingInWmPaint |
                                  ControlStyles.OptimizedDoubleBuffer |
                                  ControlStyles.ResizeRedraw,
                                  true);
                }

                /// <summary>
                /// The background is simply cleared to BackColor, without calling the base
                /// implementation.
                /// </summary>
                protected override void OnPaintBackground(PaintEventArgs e)
                {
                        e.Graphics.Clear(BackColor);
                }
        }
    }

    /// <summary>
    /// 航点列表密封（格式 RIWP/3）。
    ///
    /// 架构：
    ///   - AES-256-CBC + PKCS7 加密，HMAC-SHA256 认证（encrypt-then-MAC）。
    ///   - HKDF-SHA256：以随机 16 字节 salt 从主密钥派生一次性加密密钥与 MAC 密钥。
    ///   - 主密钥来自环境变量 RIWP_MASTER_KEY_B64。
    ///   - 所有临时密钥材料用后清零。
    /// </summary>
    private static partial class WaypointSeal
    {
      private const uint MAGIC = 0x50574952u; // "RIWP"（小端）
      private const ushort VER_V1 = 1;
      private const ushort VER_V3 = 3;

      private const ushort ALGO_ETM = 0x0101;  // CBC+PKCS7 encrypt-then-MAC (HMAC-SHA256)

      private const int MAX_COUNT_V1 = 200000;
      private const int MAX_LABEL_BYTES_V1 = 1_000_000;
      /// <summary>
      /// These limits are applied when sealing: at most MAX_COUNT_V3 points are written, and each
      /// label keeps at most MAX_LABEL_BYTES_V3 bytes.
      /// </summary>
      private const int MAX_COUNT_V3 = 100000;
      private const int MAX_LABEL_BYTES_V3 = 64000;

      /// <summary>
      /// 加密序列化密封。
      /// 返回格式：[magic(4)][ver(2)][algo(2)][saltLen(2)][salt(16)][ivLen(2)][IV(16)][密文][HMAC(32)]
      /// </summary>
      public static byte[] SealWaypoints(List<WaypointSnapshot> list)
      {
        // A null list is sealed as an empty list with a count of 0.
        if (list == null)
            list = new List<WaypointSnapshot>();

        // This is a rough plaintext size passed to MemG.TouchAlloc: 48 bytes plus 64 per point.
        int estimate = 48 + Math.Max(0, list.Count) * 64;
        MemG.TouchAlloc("RIWP-Seal-plain", estimate);

        byte[] plain = null;
        byte[] blob = null;
        byte[] macBytes = null;
        MemGeom.SmartPtr<BlobHolder> plainSp = null;
        MemGeom.SmartPtr<BlobHolder> cipherSp = null;

        try
        {
          // Master Key（256 bit，Base64 形式）从环境变量读取
          byte[] masterKey = GetMasterKeyOrThrow();

          // 密钥派生用盐 + AES-CBC IV（各 16 字节）
          byte[] salt = new byte[16];
          // A fresh random salt and IV on each call mean sealing the same list twice yields
          // different output. Both values are stored in clear in the header so a reader can use
          // them.
          byte[] ivBytes = new byte[16];
          using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
          {
            rng.GetBytes(salt);
            rng.GetBytes(ivBytes);
          }

          // 从 Master Key + salt 派生 AES 密钥 + HMAC 密钥（HKDF）
          byte[] aesKey = null;
          byte[] hmacKey = null;
          try
          {
            // Extract uses the salt as the HMAC key over the master key. The two Expand calls with
            // different info strings then derive separate 32-byte encryption and MAC keys from the
            // same pseudorandom key.
            byte[] prk = HKDF_Extract(salt, masterKey);
            aesKey = HKDF_Expand(prk, System.Text.Encoding.UTF8.GetBytes("RIWP:enc"), 32);
            hmacKey = HKDF_Expand(prk, System.Text.Encoding.UTF8.GetBytes("RIWP:mac"), 32);
            Zero(prk);
          }
          finally
          {
            // The master key is wiped in this finally block, even when derivation throws.
            Zero(masterKey);
          }

          // The timestamp is in Unix seconds (UTC) and becomes the first 8 bytes of the plaintext.
          long ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

          // Lists longer than MAX_COUNT_V3 are cut to their first MAX_COUNT_V3 entries, and the
          // count written matches the entries that follow it.
          int rawSafe = Math.Max(0, Math.Min(list.Count, MAX_COUNT_V3));

          // v3 明文格式（随后由 AES-CBC 加密）：
          // [ts:long][count:int] + 每点 [isHome:u8][idx:int][lat:double][lng:double][alt:double][labelLen:int][label:utf8]
          using (var ms = new System.IO.MemoryStream())
          using (var bw = new System.IO.BinaryWriter(ms, System.Text.Encoding.UTF8, true))
          {
            bw.Write(ts);
            bw.Write(rawSafe);
            for (int i = 0; i < rawSafe; i++)
            {
              // Null entries are written as a default WaypointSnapshot rather than skipped, which
              // keeps the written count correct.
              var w = list[i] ?? new WaypointSnapshot();
              bw.Write((byte)(w.IsHome ? 1 : 0));
              // Home points store -1 in the index field instead of their Index.
              bw.Write(w.IsHome ? -1 : w.Index);
              bw.Write(w.Lat);
              bw.Write(w.Lng);
              bw.Write(w.Alt);
              // Each point takes 33 fixed bytes plus its label. A home point with the default
              // label "H (Home)" takes 33 + 8 = 41 bytes, so a list of one such point gives a 12 +
              // 41 = 53-byte plaintext.
              byte[] labelBytes = System.Text.Encoding.UTF8.GetBytes(w.Label ?? (w.IsHome ? "H (Home)" : ("航点 " + w.Index)));
              // Labels longer than MAX_LABEL_BYTES_V3 bytes are cut to that length. The length
              // prefix records the cut length, so a reader can still find where the next point
              // starts.
              var labelLen = Math.Min(labelBytes.Length, MAX_LABEL_BYTES_V3);
              bw.Write(labelLen);
              if (labelLen > 0) bw.Write(labelBytes, 0, labelLen);
            }
            bw.Flush();
            plain = ms.ToArray();
          }

          MemG.TouchAlloc("RIWP-Seal-plain.done", plain.Length);

          // 通过 SmartPtr 包装明文，登记内存占用
          plainSp = MemGeom.Smart.Wrap<BlobHolder>(new BlobHolder(plain), plain.Length);

          // 构造头部（HMAC 覆盖头部 + 密文）：
          // [magic][ver][algo]
          // [saltLen=16][salt(16)][ivLen=16][IV(16)]
          using (var ms = new System.IO.MemoryStream())
          using (var bw = new System.IO.BinaryWriter(ms, System.Text.Encoding.UTF8, true))
          {
            // This header is 4 + 2 + 2 + 2 + 16 + 2 + 16 = 44 bytes. It must match, byte for byte,
            // the header written again into the result, because the MAC is computed over this
            // copy.
            bw.Write(MAGIC);
            bw.Write(VER_V3);
            bw.Write(ALGO_ETM);               // algo ID
            bw.Write((ushort)salt.Length);    // saltLen = 16
            bw.Write(salt);                   // salt (16 bytes)
            bw.Write((ushort)ivBytes.Length); // ivLen = 16
            bw.Write(ivBytes);                // IV (16 bytes)
            bw.Flush();
            blob = ms.ToArray();
          }

          // AES-CBC + PKCS7
          using (var aes = new AesCryptoServiceProvider())
          {
            // PKCS7 pads the 53-byte example up to 64 bytes. A plaintext that is already a
            // multiple of 16 gains a full extra block.
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.KeySize = 256;
            aes.BlockSize = 128;
            // The cipher uses the derived aesKey, never the master key itself.
            aes.Key = aesKey;
            aes.IV = ivBytes;
            byte[] cipher;
            MemG.TouchAlloc("RIWP-Seal-cipher.alloc",
                plain.Length + 64);

            using (var enc = aes.CreateEncryptor())
            {
              cipher = enc.TransformFinalBlock(plain, 0, plain.Length);
            }

            // 明文不再需要：立即清零 + 释放 smartPtr
            Zero(plain);
            // The holder is released and set to null so the finally block does not release it a
            // second time.
            plainSp?.Release();
            plainSp = null;

            cipherSp = MemGeom.Smart.Wrap<BlobHolder>(new BlobHolder(cipher), cipher.Length);

            MemG.TouchAlloc("RIWP-Seal-cipher.done", cipher.Length);

            // HMAC-SHA256（EtM：加密后再认证）
            using (var hmac = new HMACSHA256(hmacKey))
            {
              // 对头部（magic + ver + algo + salt + IV）与密文统一计算 HMAC
              // 防止 downgrade / stripping 攻击
              hmac.TransformBlock(blob, 0, blob.Length, null, 0);
              // The MAC input is the header followed by the ciphertext, which are the same bytes
              // that precede the MAC in the output. A verifier must feed them in that order.
              hmac.TransformFinalBlock(cipher, 0, cipher.Length);
              macBytes = hmac.Hash;
            }

            // 组装最终产物
            using (var ms = new System.IO.MemoryStream())
            using (var bw = new System.IO.BinaryWriter(ms, System.Text.Encoding.UTF8, true))
            {
              // The final layout is header, then ciphertext, then the 32-byte MAC. The 53-byte
              // example ends up as 44 + 64 + 32 = 140 bytes.
              bw.Write(MAGIC);
              bw.Write(VER_V3);
              bw.Write(ALGO_ETM);              // ← algo ID
              bw.Write((ushort)salt.Length);   // saltLen = 16
              bw.Write(salt);                  // salt (16 bytes)
              bw.Write((ushort)ivBytes.Length);// ivLen = 16
              bw.Write(ivBytes);               // IV (16 bytes)
              // body: 密文 | HMAC（优先 SmartPtr 引用，避免双持）
              byte[] bodyBytes = cipherSp?.UnsafeGet().Buffer ?? cipher;
              bw.Write(bodyBytes);
              bw.Write(macBytes);              // HMAC covers header and body
              bw.Flush();
              byte[] result = ms.ToArray();

              // 所有临时变量立即清零
              Zero(blob);
              Zero(macBytes);
              Zero(aesKey);
              Zero(hmacKey);
              Zero(salt);
              Zero(ivBytes);
              cipherSp?.Release();
              cipherSp = null;
              MemG.SliceGc(64, 32);

              return result;
            }
          }
        }
        finally
        {
          // This cleanup also runs when an exception escapes. Each Release is wrapped so that a
          // failing release does not replace the original exception.
          Zero(plain);
          Zero(blob);
          Zero(macBytes);
          try { plainSp?.Release(); } catch { }
          try { cipherSp?.Release(); } catch { }
        }
      }

      /// <summary>
      /// 获取 Master Key：环境变量 RIWP_MASTER_KEY_B64（Base64 编码的 32 字节 Master Key）。
      /// 未配置或格式无效时抛出异常。
      /// </summary>
      private static byte[] GetMasterKeyOrThrow()
      {
        var k64 = Environment.GetEnvironmentVariable("RIWP_MASTER_KEY_B64");
        if (string.IsNullOrEmpty(k64))
          throw new InvalidOperationException(
              "未配置 RIWP_MASTER_KEY_B64（Base64 的 32 字节主密钥）。");

        byte[] key;
        try
        {
          key = Convert.FromBase64String(k64);
        }
        catch
        {
          // Any exception from decoding is replaced by an InvalidOperationException, so callers
          // handle one exception type for every configuration problem.
          throw new InvalidOperationException(
              "RIWP_MASTER_KEY_B64 不是合法的 Base64。");
        }

        // Exactly 32 bytes are required; in Base64, that is 44 characters ending in a single '='.
        if (key == null || key.Length != 32)
          throw new InvalidOperationException(
              "RIWP_MASTER_KEY_B64 必须是 32 字节（256 bit）。");
        return key;
      }

      // ---------------------------------------------------------------------
      // HKDF-SHA256 实现（RFC 5869）
      // ---------------------------------------------------------------------

      private static byte[] HKDF_Extract(byte[] salt, byte[] ikm)
      {
        // The result is HMAC-SHA256 keyed with the salt over the input key material, so it is
        // always 32 bytes.
        using (var h = new HMACSHA256(salt))
        {
          return h.ComputeHash(ikm);
        }
      }

      /// <summary>
      /// Produces length bytes by chaining blocks T(i) = HMAC(prk, T(i-1) | info | i), with T(0)
      /// empty, and concatenating them. For length 32 one block is made; for 40, two blocks give 32
      /// + 8 bytes.
      /// </summary>
      private static byte[] HKDF_Expand(byte[] prk, byte[] info, int length)
      {
        using (var H256 = new HMACSHA256(prk))
        using (var ms = new System.IO.MemoryStream())
        {
          int hashLen = 32;
          int N = (length + hashLen - 1) / hashLen;
          byte[] T = new byte[0];
          int offset = 0;

          // info 可以包含任意上下文标识，用于区分不同的密钥派生场景
          for (byte i = 1; i <= N; i++)
          {
            // Initialize resets the hash state so each block starts fresh while keeping the prk
            // key.
            H256.Initialize();
                        
            H256.TransformBlock(T, 0, T.Length, null, 0);
            if (info != null && info.Length > 0)
              H256.TransformBlock(info, 0, info.Length, null, 0);
            H256.TransformFinalBlock(new byte[] { i }, 0, 1);
            T = H256.Hash;

            // take trims the last block so that exactly length bytes are written.
            int take = Math.Min(T.Length, length - offset);
            ms.Write(T, 0, take);
            offset += take;
          }
          byte[] result = ms.ToArray();
          Zero(T);
          return result;
        }
      }

      // ---------------------------------------------------------------------
      // 常量时间比较（防时序分析）
      // ---------------------------------------------------------------------

      /// <summary>
      /// 常量时间比较两个字节数组，防止时序攻击。
      /// HMAC 比较必须使用此方法，而非逐字节早期退出的比较。
      /// </summary>
      private static bool FixedTimeEquals(byte[] a, byte[] b)
      {
        // Null or different-length arrays are reported unequal at once. For equal lengths, every
        // byte pair is XORed and ORed into diff, so the loop covers the whole array no matter
        // where the bytes differ.
        if (a == null || b == null)
          return false;
        if (a.Length != b.Length)
          return false;
        int diff = 0;
        for (int i = 0; i < a.Length; i++)
          diff |= a[i] ^ b[i];
        return diff == 0;
      }

      /// <summary>
      /// Clears a buffer in place. A null buffer is ignored and any exception from the clear is
      /// swallowed, so cleanup paths can call this freely.
      /// </summary>
      private static void Zero(byte[] buf)
      {
        if (buf == null) return;
        try
        {
          Array.Clear(buf, 0, buf.Length);
        }
        catch { }
      }
    }
  }
}
