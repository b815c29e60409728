/*
 * Parses latitude and longitude typed as decimal degrees, as separate degree, minute and second
 * fields, or as one combined string with hemisphere markers, and converts between decimal degrees
 * and DMS using exact arithmetic on digit strings. Each number goes through
 * ParseExactScaledDecimal into a ScaledDecimal (a sign, an unsigned digit string and a count of
 * implied decimals). It is then processed by the string-based add, subtract, multiply and divide
 * helpers, and written back as fixed-point text by FormatScaledDecimal or FormatScaledAbs, either
 * truncated or rounded half-up. The public Try methods first build canonical text and only then
 * derive a decimal (capped at 26 places) or a double through
 * CommercialHighPrecisionMath.TryParseCanonicalDouble. The write-back helpers choose text for a
 * coordinate and reuse the caller's preferred text when it denotes the same double. The class is
 * static and keeps no state between calls.
 */
using System;
using System.Globalization;
using System.Text;

namespace RotateWaypointsPlugin1
{
    /// <summary>
    /// 坐标输入服务。
    ///
    /// 项目中部分 UI 代码仍然需要把输入组合解析为 decimal 后写入经纬度面板，因此这里保留了
    /// TryParseMixedCoordinate(out decimal ...) 以及 TryParseDms/TryParseCoordinateDecimalText
    /// 的方法签名，避免调用处产生大量无关改动。
    ///
    /// 关键规则：
    /// 1. 输入面板保留原始输入文本；这里不再依赖 decimal.ToString("G29") 作为大整数到小数转换的中间结果。
    /// 2. 十进制度、DMS、正负号、N/S/E/W/北南东西、度分秒分隔符都先换算为绝对数值 + 半球，最后再求 signed 值。
    ///    例如 S10 会变成 +10 再在 S 半球路径取反，而不会把 S10 直接解析为 -10。
    /// 3. 十进制度与度分秒之间的换算使用按字符串保存的大整数绝对值与小数位数完成，不经过 double 或 decimal。
    /// 4. decimal 计算桥接最多保留 26 位小数。
    /// 5. 写回地图点时优先保留输入框原始文本：如果 preferred text 恰好是该 double 的精确十进制表示，则直接写入原文。
    ///    这样用户输入 5 位小数时不会被系统输出的大量 0/7 等数字噪声污染。
    /// </summary>
    internal static class CoordinateConversionService
    {
        /// <summary>
        /// Decimal places used by the shift-parsing overloads that take no precision argument,
        /// which pass roundOutput false, so their canonical text is truncated at 25 places.
        /// </summary>
        public const int DefaultOutputDecimals = 25;
        public const int MaxOutputDecimals = 100;
        public const int DecimalBridgeDecimals = 26;
        public const int MissionPlannerSafeCoordinateDecimals = 13;

        /// <summary>
        /// Exact signed decimal: the value is Sign × Abs × 10^-Scale, where Abs is an unsigned
        /// digit string of any length. For example, 12.34 is Sign 1, Abs "1234", Scale 2. All
        /// arithmetic in this class works on Abs strings at an agreed scale and applies the sign
        /// only when formatting.
        /// </summary>
        private struct ScaledDecimal
        {
            /// <summary>-1、0、+1。绝对值始终以 Abs 单独保存，避免把 +/- 和大整数混到一起。</summary>
            public int Sign;
            /// <summary>大整数绝对值，不带任何符号。</summary>
            public string Abs;
            /// <summary>表示值 = Sign * Abs * 10^-Scale。</summary>
            public int Scale;

            /// <summary>
            /// Leading zeros are stripped from Abs. A zero magnitude forces Sign to 0 whatever sign
            /// is passed, so "-0" and "0" are the same value, and any nonzero sign argument is
            /// reduced to ±1. Scale is stored as given.
            /// </summary>
            public ScaledDecimal(int sign, string abs, int scale)
            {
                Abs = NormalizeAbs(abs);
                Sign = IsZeroAbs(Abs) ? 0 : (sign < 0 ? -1 : 1);
                Scale = scale;
            }
        }

        /// <summary>
        /// Upper bound for every clamp and validation of decimal-place counts in this class. The
        /// digit-string arithmetic itself has no such limit.
        /// </summary>
        private const int MaxHighPrecisionDecimals = 100;
        /// <summary>
        /// Places kept when canonical text is turned into a decimal. The two-argument
        /// TryParseMixedCoordinate, TryParseDms and TryParseCoordinateDecimalText all use it.
        /// </summary>
        private const int DecimalServiceBridgeDecimals = 26;

        /// <summary>
        /// Short form: builds canonical text at 26 places, truncated rather than rounded, then
        /// bridges it to decimal. The canonical text is discarded.
        /// </summary>
        public static bool TryParseMixedCoordinate(
            string coordinateName,
            string decimalText,
            string dmsDegText,
            string dmsMinText,
            string dmsSecText,
            out decimal value,
            out string error)
        {
            string canonical;
            return TryParseMixedCoordinate(coordinateName, decimalText, dmsDegText, dmsMinText, dmsSecText, DecimalServiceBridgeDecimals, false, out value, out canonical, out error);
        }

        /// <summary>
        /// 将十进制/DMS 混合输入转换为规范十进制度文本和 decimal。
        ///
        /// decimal 返回值仍可能被项目里的经纬度面板使用；但精确规范文本、double 值和后续
        /// 写回文本都不再依赖 decimal.ToString("G29")。
        /// </summary>
        public static bool TryParseMixedCoordinate(
            string coordinateName,
            string decimalText,
            string dmsDegText,
            string dmsMinText,
            string dmsSecText,
            int outputDecimals,
            bool roundOutput,
            out decimal value,
            out string canonicalText,
            out string error)
        {
            // Outputs are reset first, so every false return leaves value at 0 and canonicalText
            // null.
            value = 0m;
            canonicalText = null;
            error = null;

            if (!TryCreateMixedCoordinateCanonicalText(
                    coordinateName,
                    decimalText,
                    dmsDegText,
                    dmsMinText,
                    dmsSecText,
                    outputDecimals,
                    roundOutput,
                    out canonicalText,
                    out error))
            {
                return false;
            }

            // The canonical text may carry up to 100 places. BuildDecimalBridgeText rounds it
            // half-up to at most 26 before decimal.TryParse, so the decimal can differ from
            // canonicalText in its last places. A failed parse clears canonicalText, so a caller
            // never receives text without a matching value.
            if (!decimal.TryParse(
                    BuildDecimalBridgeText(canonicalText, outputDecimals),
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out value))
            {
                error = coordinateName + "坐标超出 decimal 计算桥接范围。";
                canonicalText = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs the same canonical step as the decimal overload, but passes the canonical text
        /// straight to CommercialHighPrecisionMath.TryParseCanonicalDouble with no 26-place bridge.
        /// A NaN or infinite result is treated as out of range, and all outputs are reset.
        /// </summary>
        public static bool TryParseMixedCoordinateDouble(
            string coordinateName,
            string decimalText,
            string dmsDegText,
            string dmsMinText,
            string dmsSecText,
            int outputDecimals,
            bool roundOutput,
            out double value,
            out string canonicalText,
            out string error)
        {
            value = 0d;
            canonicalText = null;
            error = null;

            if (!TryCreateMixedCoordinateCanonicalText(
                    coordinateName,
                    decimalText,
                    dmsDegText,
                    dmsMinText,
                    dmsSecText,
                    outputDecimals,
                    roundOutput,
                    out canonicalText,
                    out error))
            {
                return false;
            }

            if (!CommercialHighPrecisionMath.TryParseCanonicalDouble(canonicalText, out value) || double.IsNaN(value) || double.IsInfinity(value))
            {
                error = coordinateName + "坐标超出可写入范围。";
                canonicalText = null;
                value = 0d;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Short form with DefaultOutputDecimals and truncation.
        /// </summary>
        public static bool TryParseMixedCoordinateDoubleForShift(
            string coordinateName,
            string decimalText,
            string dmsDegText,
            string dmsMinText,
            string dmsSecText,
            out double value,
            out string canonicalText,
            out string error)
        {
            return TryParseMixedCoordinateDoubleForShift(
                coordinateName, decimalText, dmsDegText, dmsMinText, dmsSecText,
                DefaultOutputDecimals, false, out value, out canonicalText, out error);
        }

        /// <summary>
        /// Called by TryParseShiftCoordinatePair and TryParseCoordinateTextForShift. Its steps
        /// match TryParseMixedCoordinateDouble: canonical text first, then a finite double, with
        /// both outputs cleared on failure.
        /// </summary>
        public static bool TryParseMixedCoordinateDoubleForShift(
            string coordinateName,
            string decimalText,
            string dmsDegText,
            string dmsMinText,
            string dmsSecText,
            int outputDecimals,
            bool roundOutput,
            out double value,
            out string canonicalText,
            out string error)
        {
            value = 0d;
            canonicalText = null;
            error = null;

            if (!TryCreateMixedCoordinateCanonicalText(
                    coordinateName,
                    decimalText,
                    dmsDegText,
                    dmsMinText,
                    dmsSecText,
                    outputDecimals,
                    roundOutput,
                    out canonicalText,
                    out error))
            {
                return false;
            }

            if (!CommercialHighPrecisionMath.TryParseCanonicalDouble(canonicalText, out value) || double.IsNaN(value) || double.IsInfinity(value))
            {
                error = coordinateName + "坐标超出可写入范围。";
                value = 0d;
                canonicalText = null;
                return false;
            }

            return true;
        }


        /// <summary>
        /// 与经纬度偏移工具相同的坐标解析方式：在同一次解析中判断十进制度 / DMS，
        /// 输出经纬度以及规范的十进制度文本。
        /// 纬度和经度分别解析，各自得到独立的 double 与规范文本。
        /// </summary>
        public static bool TryParseShiftCoordinatePair(
            string latitudeDecimalText, string latitudeDegreeText, string latitudeMinuteText, string latitudeSecondText,
            string longitudeDecimalText, string longitudeDegreeText, string longitudeMinuteText, string longitudeSecondText,
            out double latitude, out double longitude,
            out string latitudeCanonicalText, out string longitudeCanonicalText, out string error)
        {
            // Short form with DefaultOutputDecimals and truncation.
            return TryParseShiftCoordinatePair(
                latitudeDecimalText, latitudeDegreeText, latitudeMinuteText, latitudeSecondText,
                longitudeDecimalText, longitudeDegreeText, longitudeMinuteText, longitudeSecondText,
                DefaultOutputDecimals, false,
                out latitude, out longitude, out latitudeCanonicalText, out longitudeCanonicalText, out error);
        }

        public static bool TryParseShiftCoordinatePair(
            string latitudeDecimalText, string latitudeDegreeText, string latitudeMinuteText, string latitudeSecondText,
            string longitudeDecimalText, string longitudeDegreeText, string longitudeMinuteText, string longitudeSecondText,
            int outputDecimals, bool roundOutput,
            out double latitude, out double longitude,
            out string latitudeCanonicalText, out string longitudeCanonicalText, out string error)
        {
            latitude = 0d;
            longitude = 0d;
            latitudeCanonicalText = null;
            longitudeCanonicalText = null;
            error = null;

            // Latitude is parsed first, with a name containing 纬, which GetCoordinateAbsoluteLimit
            // maps to a 90-degree exact limit. An error here returns before longitude is read.
            if (!TryParseMixedCoordinateDoubleForShift(
                    "纬度",
                    latitudeDecimalText,
                    latitudeDegreeText,
                    latitudeMinuteText,
                    latitudeSecondText,
                    outputDecimals,
                    roundOutput,
                    out latitude,
                    out latitudeCanonicalText,
                    out error))
            {
                return false;
            }

            // Longitude uses a name containing 经, which gives the 180-degree exact limit. On
            // failure, the latitude already written to the out parameters is cleared, so a false
            // return never leaves half a pair filled.
            if (!TryParseMixedCoordinateDoubleForShift(
                    "经度",
                    longitudeDecimalText,
                    longitudeDegreeText,
                    longitudeMinuteText,
                    longitudeSecondText,
                    outputDecimals,
                    roundOutput,
                    out longitude,
                    out longitudeCanonicalText,
                    out error))
            {
                ResetCoordinatePair(out latitude, out longitude, out latitudeCanonicalText, out longitudeCanonicalText);
                return false;
            }

            // 十进制度经纬度范围校验。
            if (latitude < -90 || latitude > 90)
            {
                // The exact digit check has already bounded each value. These tests apply the same
                // bounds to the resulting doubles, and any failure clears both values and both
                // texts.
                error = "纬度必须在 [-90, 90] 范围内。";
                ResetCoordinatePair(out latitude, out longitude, out latitudeCanonicalText, out longitudeCanonicalText);
                return false;
            }
            if (longitude < -180 || longitude > 180)
            {
                error = "经度必须在 [-180, 180] 范围内。";
                ResetCoordinatePair(out latitude, out longitude, out latitudeCanonicalText, out longitudeCanonicalText);
                return false;
            }

            return true;
        }

        /// <summary>
        /// 将单个输入框中的经纬度文本（十进制度或 度,分,秒，可带 N/S/E/W/北南东西 方向标记）
        /// 解析为十进制度 double 与规范十进制度文本。
        /// </summary>
        public static bool TryParseCoordinateTextForShift(
            string coordinateName,
            string text,
            bool isLatitude,
            out double value,
            out string canonicalText,
            out string error)
        {
            // Single-box form: direction markers are removed and separators unified. The number of
            // comma-separated parts then selects decimal degrees (one part) or DMS (two or three
            // parts).
            value = 0d;
            canonicalText = null;
            error = null;

            // Null or blank input fails before any marker handling.
            string working = (text ?? string.Empty).Trim();
            if (working.Length == 0)
            {
                error = "请填写" + coordinateName + "，可使用十进制度，也可使用度分秒。";
                return false;
            }

            int sign;
            // Direction letters and characters are stripped from working and returned as sign: +1,
            // -1, or 0 when none is present.
            if (!TryExtractCoordinateDirection(coordinateName, isLatitude, ref working, out sign, out error))
            {
                return false;
            }

            // Unit symbols, whitespace and list punctuation all become single commas, so
            // "30°15'36\"" becomes "30,15,36". A text made only of markers, such as "N", is empty
            // by now and gets the same blank-input error.
            working = NormalizeCombinedCoordinateText(working);
            if (working.Length == 0)
            {
                error = "请填写" + coordinateName + "，可使用十进制度，也可使用度分秒。";
                return false;
            }

            // An ASCII comma always separates fields here, so "30,5" is read as 30 degrees 5
            // minutes, not as a decimal comma.
            string[] parts = working.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                parts[i] = parts[i].Trim();
            }

            bool ok;
            if (parts.Length == 1)
            {
                // The direction replaces any typed sign: "S 10" and "S -10" both become "-10",
                // while "N -10" becomes "10".
                string decimalText = ApplyCoordinateDirection(parts[0], sign);
                ok = TryParseMixedCoordinateDoubleForShift(
                    coordinateName,
                    decimalText,
                    null,
                    null,
                    null,
                    out value,
                    out canonicalText,
                    out error);
            }
            else if (parts.Length == 2 || parts.Length == 3)
            {
                // Only the degree field carries the direction sign, and a missing seconds field
                // becomes "0". Minutes and seconds keep any sign they had, and
                // ValidateExactDmsFields rejects them when negative.
                string degree = ApplyCoordinateDirection(parts[0], sign);
                string minute = parts[1];
                string second = parts.Length == 3 ? parts[2] : "0";
                ok = TryParseMixedCoordinateDoubleForShift(
                    coordinateName,
                    null,
                    degree,
                    minute,
                    second,
                    out value,
                    out canonicalText,
                    out error);
            }
            else
            {
                error = coordinateName + "格式不正确；请使用十进制度，或 度,分,秒。";
                return false;
            }

            if (!ok)
            {
                return false;
            }

            // coordinateName may contain none of 纬, lat, 经, lon or lng, in which case the exact
            // step applies no limit. This check on the double enforces ±90 or ±180 from isLatitude
            // in every case.
            double limit = isLatitude ? 90d : 180d;
            if (value < -limit || value > limit)
            {
                error = isLatitude ? "纬度必须在 [-90, 90] 范围内。" : "经度必须在 [-180, 180] 范围内。";
                value = 0d;
                canonicalText = null;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Clears all four outputs of the pair. It is used on each failure that happens after
        /// latitude has been filled in.
        /// </summary>
        private static void ResetCoordinatePair(
            out double latitude,
            out double longitude,
            out string latitudeCanonicalText,
            out string longitudeCanonicalText)
        {
            latitude = 0d;
            longitude = 0d;
            latitudeCanonicalText = null;
            longitudeCanonicalText = null;
        }

        /// <summary>
        /// Scans the text once and copies every non-marker character into cleaned. N, S, E and W in
        /// either case, and 北, 南, 东 and 西, are markers. A marker of the wrong axis, such as E on a
        /// latitude, fails at once, and two markers of opposite sign fail as a conflict. Repeating
        /// the same marker is accepted.
        /// </summary>
        private static bool TryExtractCoordinateDirection(string coordinateName, bool isLatitude, ref string text, out int sign, out string error)
        {
            sign = 0;
            error = null;

            StringBuilder cleaned = new StringBuilder((text ?? string.Empty).Length);
            string source = text ?? string.Empty;
            for (int i = 0; i < source.Length; i++)
            {
                char ch = source[i];
                // An E or e between a digit or dot and an exponent digit, as in "1.5e-3", is kept
                // as part of the number instead of being read as east. For a latitude, this check
                // also keeps such an e from being rejected as a wrong-axis marker.
                if ((ch == 'E' || ch == 'e') && IsScientificExponentMarker(source, i))
                {
                    cleaned.Append(ch);
                    continue;
                }

                int currentSign = 0;
                bool isDirection = true;
                switch (ch)
                {
                    case 'N': case 'n': case '北':
                        if (!isLatitude) { error = coordinateName + "不能使用 N/北 方向标记。"; return false; }
                        currentSign = 1;
                        break;
                    case 'S': case 's': case '南':
                        if (!isLatitude) { error = coordinateName + "不能使用 S/南 方向标记。"; return false; }
                        currentSign = -1;
                        break;
                    case 'E': case 'e': case '东':
                        if (isLatitude) { error = coordinateName + "不能使用 E/东 方向标记。"; return false; }
                        currentSign = 1;
                        break;
                    case 'W': case 'w': case '西':
                        if (isLatitude) { error = coordinateName + "不能使用 W/西 方向标记。"; return false; }
                        currentSign = -1;
                        break;
                    default:
                        isDirection = false;
                        break;
                }

                if (!isDirection)
                {
                    cleaned.Append(ch);
                    continue;
                }

                if (sign != 0 && sign != currentSign)
                {
                    error = coordinateName + "方向标记互相冲突。";
                    return false;
                }

                sign = currentSign;
            }

            // Removing markers can leave spaces at either end, as in "N 30", so the result is
            // trimmed before it is written back to the ref argument.
            text = cleaned.ToString().Trim();
            return true;
        }


        /// <summary>
        /// Returns true when text[index] can be an exponent. There must be a digit or '.' before it
        /// (whitespace skipped), and after it optional whitespace, an optional sign, more optional
        /// whitespace and then a digit. In "120E" the E is last, so it is not an exponent and
        /// counts as east.
        /// </summary>
        private static bool IsScientificExponentMarker(string text, int index)
        {
            if (string.IsNullOrEmpty(text) || index <= 0 || index >= text.Length - 1)
            {
                return false;
            }

            int previous = index - 1;
            while (previous >= 0 && char.IsWhiteSpace(text[previous]))
            {
                previous--;
            }
            if (previous < 0 || (!char.IsDigit(text[previous]) && text[previous] != '.'))
            {
                return false;
            }

            int next = index + 1;
            while (next < text.Length && char.IsWhiteSpace(text[next]))
            {
                next++;
            }
            if (next < text.Length && (text[next] == '+' || text[next] == '-'))
            {
                next++;
            }
            while (next < text.Length && char.IsWhiteSpace(text[next]))
            {
                next++;
            }
            return next < text.Length && char.IsDigit(text[next]);
        }

        /// <summary>
        /// Maps the full-width plus, several dash forms and the full-width full stop to ASCII, then
        /// turns each run of whitespace, list punctuation, degree marks, minute marks and second
        /// marks into one comma. Leading and trailing commas are stripped, so "  30度 15分 " becomes
        /// "30,15".
        /// </summary>
        private static string NormalizeCombinedCoordinateText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            StringBuilder sb = new StringBuilder(text.Length);
            bool pendingSeparator = false;

            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (ch == '＋') ch = '+';
                else if (ch == '－' || ch == '−' || ch == '–' || ch == '—') ch = '-';
                else if (ch == '．') ch = '.';

                if (char.IsWhiteSpace(ch) ||
                    ch == ',' || ch == '，' || ch == '、' || ch == ';' || ch == '；' ||
                    ch == '°' || ch == 'º' || ch == '˚' ||
                    ch == '\'' || ch == '′' || ch == '’' || ch == '＇' ||
                    ch == '"' || ch == '″' || ch == '”' || ch == '度' || ch == '分' || ch == '秒')
                {
                    // pendingSeparator collapses adjacent separators, so "30° 15'" yields one
                    // comma instead of two. It resets on the next ordinary character.
                    if (!pendingSeparator)
                    {
                        sb.Append(',');
                        pendingSeparator = true;
                    }
                }
                else
                {
                    sb.Append(ch);
                    pendingSeparator = false;
                }
            }

            string normalized = sb.ToString().Trim();
            while (normalized.StartsWith(",", StringComparison.Ordinal))
            {
                normalized = normalized.Substring(1).TrimStart();
            }
            while (normalized.EndsWith(",", StringComparison.Ordinal))
            {
                normalized = normalized.Substring(0, normalized.Length - 1).TrimEnd();
            }
            return normalized;
        }

        /// <summary>
        /// Strips every leading + or -, including spaces between them, and applies the direction
        /// sign instead. With no direction (0), or with empty text, the text is returned trimmed
        /// and keeps its own sign.
        /// </summary>
        private static string ApplyCoordinateDirection(string numericText, int directionSign)
        {
            string trimmed = (numericText ?? string.Empty).Trim();
            if (directionSign == 0 || trimmed.Length == 0)
            {
                return trimmed;
            }

            while (trimmed.StartsWith("+", StringComparison.Ordinal) || trimmed.StartsWith("-", StringComparison.Ordinal))
            {
                trimmed = trimmed.Substring(1).TrimStart();
            }

            return directionSign < 0 ? ("-" + trimmed) : trimmed;
        }

        /// <summary>
        /// Accepts 0 through 100 inclusive. Unlike the internal clamps, an out-of-range count here
        /// is an error.
        /// </summary>
        private static bool TryValidateCalculatorOutputDecimals(int outputDecimals, out string error)
        {
            error = null;
            if (outputDecimals < 0 || outputDecimals > MaxHighPrecisionDecimals)
            {
                error = "十进制精度必须是 0 到 " + MaxHighPrecisionDecimals.ToString(CultureInfo.InvariantCulture) + " 之间的整数。";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Throwing form of the same check, for the Convert methods that report errors by
        /// exception.
        /// </summary>
        private static void ValidateCalculatorOutputDecimals(int outputDecimals)
        {
            string error;
            if (!TryValidateCalculatorOutputDecimals(outputDecimals, out error))
            {
                throw new ArgumentOutOfRangeException("outputDecimals", error);
            }
        }

        /// <summary>
        /// Checks only that the field is not blank (unless allowBlank is set) and that the part
        /// before any e or E holds at least one ASCII digit. This rejects ".", "+" and "e5", which
        /// ParseExactScaledDecimal alone would read as zero. All other format errors are left to
        /// that parser.
        /// </summary>
        private static void ValidateCalculatorNumberToken(string valueName, string text, bool allowBlank)
        {
            string trimmed = (text ?? string.Empty).Trim();
            if (trimmed.Length == 0)
            {
                if (allowBlank)
                {
                    return;
                }
                throw new FormatException(valueName + "不能为空。");
            }

            string normalized = NormalizeDecimalSeparator(NormalizeScalarNumberForParse(trimmed));
            int exponentAt = normalized.IndexOfAny(new[] { 'e', 'E' });
            string mantissa = exponentAt >= 0 ? normalized.Substring(0, exponentAt) : normalized;
            bool hasDigit = false;
            for (int i = 0; i < mantissa.Length; i++)
            {
                if (mantissa[i] >= '0' && mantissa[i] <= '9')
                {
                    hasDigit = true;
                    break;
                }
            }
            if (!hasDigit)
            {
                throw new FormatException(valueName + "不是有效数字。");
            }
        }

        /// <summary>
        /// Core of every mixed parse. The decimal box and the three DMS boxes are each turned into
        /// canonical fixed-point text at outputDecimals places and checked against the limit taken
        /// from coordinateName. If both forms are present, their texts must match character for
        /// character; otherwise the one that is present is returned. Parse and range failures are
        /// caught and reported as a format error with the exception message appended.
        /// </summary>
        private static bool TryCreateMixedCoordinateCanonicalText(
            string coordinateName,
            string decimalText,
            string dmsDegText,
            string dmsMinText,
            string dmsSecText,
            int outputDecimals,
            bool roundOutput,
            out string canonicalText,
            out string error)
        {
            canonicalText = null;
            error = null;
            // An out-of-range precision is clamped to [0, 100] here rather than rejected. The
            // calculator entry points validate it before calling.
            outputDecimals = ClampInt(outputDecimals, 0, MaxHighPrecisionDecimals);

            string d = (decimalText ?? string.Empty).Trim();
            bool hasDecimal = d.Length > 0;
            bool hasDms = HasAnyDmsInput(dmsDegText, dmsMinText, dmsSecText);

            // A limit of 0 means the name matched neither latitude nor longitude, and the range
            // checks below are skipped.
            int coordinateAbsoluteLimit = GetCoordinateAbsoluteLimit(coordinateName);
            string canonicalDecimalText = null;
            string canonicalDmsText = null;

            if (hasDecimal)
            {
                try
                {
                    ScaledDecimal decimalValue = ParseExactScaledDecimal(d);
                    // The range test uses the exact magnitude before any rounding, so
                    // 90.0000000001 fails even when the output would shorten it to 90.000.
                    if (coordinateAbsoluteLimit > 0 && !IsScaledWithinAbsoluteIntegerLimit(decimalValue, coordinateAbsoluteLimit))
                    {
                        throw new ArgumentOutOfRangeException(null, BuildCoordinateRangeMessage(coordinateName, coordinateAbsoluteLimit));
                    }
                    canonicalDecimalText = FormatScaledDecimal(decimalValue, outputDecimals, roundOutput);
                }
                catch (Exception ex)
                {
                    error = coordinateName + "十进制度格式不正确。" + AppendMathReason(ex);
                    return false;
                }
            }

            if (hasDms)
            {
                try
                {
                    string dmsDeg = (dmsDegText ?? string.Empty).Trim();
                    string dmsMin = (dmsMinText ?? string.Empty).Trim();
                    string dmsSec = (dmsSecText ?? string.Empty).Trim();
                    // Minutes and seconds may be blank and default to zero, but the degree field
                    // is required once any DMS box has content.
                    if (dmsDeg.Length == 0)
                    {
                        throw new FormatException("DMS 必须填写度字段。");
                    }

                    ScaledDecimal deg = ParseExactScaledDecimal(dmsDeg);
                    ScaledDecimal min = dmsMin.Length == 0 ? new ScaledDecimal(0, "0", 0) : ParseExactScaledDecimal(dmsMin);
                    ScaledDecimal sec = dmsSec.Length == 0 ? new ScaledDecimal(0, "0", 0) : ParseExactScaledDecimal(dmsSec);
                    // The sign is taken from the raw text as well as from the parsed value,
                    // because "-0" parses to Sign 0. Without this, -0°30' would give +0.5 instead
                    // of -0.5.
                    bool negativeDegrees = HasLeadingNegativeSign(dmsDeg);

                    ValidateExactDmsFields(deg, min, sec);
                    if (coordinateAbsoluteLimit > 0 && !IsDmsWithinAbsoluteIntegerLimit(deg, min, sec, coordinateAbsoluteLimit))
                    {
                        throw new ArgumentOutOfRangeException(null, BuildCoordinateRangeMessage(coordinateName, coordinateAbsoluteLimit));
                    }

                    canonicalDmsText = FormatDmsDecimalExact(deg, min, sec, outputDecimals, roundOutput, negativeDegrees);
                }
                catch (Exception ex)
                {
                    error = coordinateName + "度分秒格式不正确。" + AppendMathReason(ex);
                    return false;
                }
            }

            // This check runs after both parsers, so a malformed field is reported before the
            // missing-input message. It is reached only when all four boxes are blank.
            if (!hasDecimal && !hasDms)
            {
                error = "请填写" + coordinateName + "，可使用十进制度，也可使用度分秒。";
                return false;
            }

            if (hasDecimal && hasDms)
            {
                // Both texts are built with the same place count and rounding mode. A decimal of
                // 30.26 and DMS 30°15'36" agree at any precision, but whether inexact pairs match
                // depends on outputDecimals and roundOutput.
                if (!string.Equals(canonicalDecimalText, canonicalDmsText, StringComparison.Ordinal))
                {
                    error = coordinateName + "同时填写了十进制度和 DMS，但两者在当前精度规则下不一致。请只保留一种输入，或先确认两种表示转换后完全一致。";
                    return false;
                }
                canonicalText = canonicalDecimalText;
                return true;
            }

            canonicalText = hasDecimal ? canonicalDecimalText : canonicalDmsText;
            return true;
        }

        /// <summary>
        /// 度分秒工具专用的 deg/min/sec 转十进制度。
        /// 按 度 * 3600 + 分 * 60 + 秒 汇总为秒数后统一除以 3600；度字段带负号时结果取负。
        /// </summary>
        public static string ConvertDmsToDecimalText(
            string degreeText,
            string minuteText,
            string secondText,
            int outputDecimals,
            bool roundOutput)
        {
            // All three fields are required, errors surface as exceptions, and no latitude or
            // longitude limit is applied. Example: 30, 15, 36 gives 108936 seconds, which divided
            // by 3600 is 30 with remainder 936, and "30.2600" at four places.
            ValidateCalculatorOutputDecimals(outputDecimals);
            ValidateCalculatorNumberToken("度", degreeText, false);
            ValidateCalculatorNumberToken("分", minuteText, false);
            ValidateCalculatorNumberToken("秒", secondText, false);

            ScaledDecimal deg = ParseExactScaledDecimal(degreeText);
            ScaledDecimal min = ParseExactScaledDecimal(minuteText);
            ScaledDecimal sec = ParseExactScaledDecimal(secondText);
            return FormatDmsDecimalExact(deg, min, sec, outputDecimals, roundOutput, HasLeadingNegativeSign(degreeText));
        }

        /// <summary>
        /// Error-returning DMS conversion for the calculator. Precision is validated rather than
        /// clamped, and minutes and seconds may be blank. After
        /// TryCreateMixedCoordinateCanonicalText succeeds, the exact DMS value is checked again
        /// against ±90 or ±180 chosen by isLatitude, because coordinateName alone may not select a
        /// limit.
        /// </summary>
        public static bool TryConvertDmsCoordinateToDecimalText(
            string coordinateName,
            bool isLatitude,
            string degreeText,
            string minuteText,
            string secondText,
            int outputDecimals,
            bool roundOutput,
            out string canonicalText,
            out string error)
        {
            if (!TryValidateCalculatorOutputDecimals(outputDecimals, out error))
            {
                canonicalText = null;
                return false;
            }

            try
            {
                ValidateCalculatorNumberToken("度", degreeText, false);
                ValidateCalculatorNumberToken("分", minuteText, true);
                ValidateCalculatorNumberToken("秒", secondText, true);

                int defaultLimit = isLatitude ? 90 : 180;
                if (!TryCreateMixedCoordinateCanonicalText(
                        coordinateName,
                        null,
                        degreeText,
                        minuteText,
                        secondText,
                        outputDecimals,
                        roundOutput,
                        out canonicalText,
                        out error))
                {
                    return false;
                }

                // 按纬度/经度对应的范围重新校验 DMS 精确值，不受输出文本舍入影响。
                ScaledDecimal deg = ParseExactScaledDecimal((degreeText ?? string.Empty).Trim());
                // Blank minutes or seconds become exact zero, the same way the canonical step
                // treated them.
                ScaledDecimal min = string.IsNullOrWhiteSpace(minuteText) ? new ScaledDecimal(0, "0", 0) : ParseExactScaledDecimal(minuteText);
                ScaledDecimal sec = string.IsNullOrWhiteSpace(secondText) ? new ScaledDecimal(0, "0", 0) : ParseExactScaledDecimal(secondText);
                ValidateExactDmsFields(deg, min, sec);
                if (!IsDmsWithinAbsoluteIntegerLimit(deg, min, sec, defaultLimit))
                {
                    canonicalText = null;
                    error = BuildCoordinateRangeMessage(coordinateName, defaultLimit);
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Exceptions from the field checks above end up here, because they are thrown
                // outside the handlers inside TryCreateMixedCoordinateCanonicalText.
                canonicalText = null;
                error = coordinateName + "度分秒格式不正确。" + AppendMathReason(ex);
                return false;
            }
        }

        /// <summary>
        /// 度分秒工具专用的十进制度转 deg/min/sec。
        /// 度取绝对值的整数部分，余数 *60 后继续转分/秒。
        /// </summary>
        public static void ConvertDecimalToDmsText(
            string decimalText,
            int outputDecimals,
            bool roundOutput,
            out string degreeText,
            out string minuteText,
            out string secondText)
        {
            // Throws on an invalid precision or number and applies no range limit. The split
            // itself is done exactly by DecimalToDmsScaled.
            ValidateCalculatorOutputDecimals(outputDecimals);
            ValidateCalculatorNumberToken("十进制度", decimalText, false);

            ScaledDecimal decimalValue = ParseExactScaledDecimal(decimalText);
            DecimalToDmsScaled(decimalValue, outputDecimals, roundOutput, out degreeText, out minuteText, out secondText);
        }

        /// <summary>
        /// Error-returning counterpart: the exact magnitude must be at most 90 or 180, chosen by
        /// isLatitude, before splitting. Every failure leaves all three texts null.
        /// </summary>
        public static bool TryConvertDecimalCoordinateToDmsText(
            string coordinateName,
            bool isLatitude,
            string decimalText,
            int outputDecimals,
            bool roundOutput,
            out string degreeText,
            out string minuteText,
            out string secondText,
            out string error)
        {
            degreeText = null;
            minuteText = null;
            secondText = null;
            error = null;
            if (!TryValidateCalculatorOutputDecimals(outputDecimals, out error))
            {
                return false;
            }

            try
            {
                ValidateCalculatorNumberToken("十进制度", decimalText, false);
                ScaledDecimal decimalValue = ParseExactScaledDecimal(decimalText);
                int limit = isLatitude ? 90 : 180;
                if (!IsScaledWithinAbsoluteIntegerLimit(decimalValue, limit))
                {
                    error = BuildCoordinateRangeMessage(coordinateName, limit);
                    return false;
                }

                DecimalToDmsScaled(decimalValue, outputDecimals, roundOutput, out degreeText, out minuteText, out secondText);
                return true;
            }
            catch (Exception ex)
            {
                error = coordinateName + "十进制度格式不正确。" + AppendMathReason(ex);
                degreeText = null;
                minuteText = null;
                secondText = null;
                return false;
            }
        }

        /// <summary>
        /// Rewrites a plain number in minimal fixed-point form at its own scale, so "+001.2500"
        /// becomes "1.25" and "1e3" becomes "1000", and returns an approximate double parsed from
        /// that text. With requirePositive set, zero and negative values fail. Blank text fails as
        /// a format error, and a value whose double is infinite or NaN is rejected as too large.
        /// </summary>
        public static bool TryNormalizeFiniteScalarText(
            string valueName,
            string text,
            bool requirePositive,
            out string canonicalText,
            out double approximateValue,
            out string error)
        {
            canonicalText = null;
            approximateValue = 0d;
            error = null;

            try
            {
                ScaledDecimal value = ParseExactScaledDecimal(text);
                if (requirePositive && value.Sign <= 0)
                {
                    error = valueName + "必须为大于 0 的有限数值。";
                    return false;
                }

                canonicalText = FormatScaledDecimal(value, value.Scale, false);
                if (!CommercialHighPrecisionMath.TryParseCanonicalDouble(canonicalText, out approximateValue) || double.IsNaN(approximateValue) || double.IsInfinity(approximateValue))
                {
                    canonicalText = null;
                    approximateValue = 0d;
                    error = valueName + "超出可计算的有限数值范围。";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                canonicalText = null;
                approximateValue = 0d;
                error = valueName + "格式不正确。" + AppendMathReason(ex);
                return false;
            }
        }


        /// <summary>
        /// Reduces a decimal to at most decimals places, clamped to 0..28. The current scale is
        /// read from bits 16 to 22 of the flags word. A value already at or below the requested
        /// scale is returned unchanged, not padded. Example: 1.23456m at 2 places gives 1.23, and
        /// rounding changes nothing because the first dropped digit is 4.
        /// </summary>
        public static decimal QuantizeDecimal(decimal value, int decimals, bool roundOutput)
        {
            decimals = ClampInt(decimals, 0, 28);
            int currentScale = (decimal.GetBits(value)[3] >> 16) & 0x7F;
            if (decimals >= currentScale)
            {
                return value;
            }

            ScaledDecimal scaled = ParseExactScaledDecimal(value.ToString("G29", CultureInfo.InvariantCulture));
            string quantized = FormatScaledDecimal(scaled, decimals, roundOutput);
            return decimal.Parse(quantized, NumberStyles.Number, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns fixed-point text with exactly decimals places (clamped to 0..100), padded with
        /// zeros where needed, so 1.5m at 3 places is "1.500".
        /// </summary>
        public static string FormatDecimalFixed(decimal value, int decimals, bool roundOutput)
        {
            decimals = ClampInt(decimals, 0, MaxHighPrecisionDecimals);
            ScaledDecimal scaled = ParseExactScaledDecimal(value.ToString("G29", CultureInfo.InvariantCulture));
            return FormatScaledDecimal(scaled, decimals, roundOutput);
        }

        /// <summary>
        /// 生成准备写回地图点的经纬度。
        ///
        /// 尽量保留用户输入文本，而不是把 double 反向格式化：
        /// 若首选文本与 sourceValue 是同一个 double，则按指定小数位格式化首选文本；
        /// 否则按指定小数位格式化 sourceValue 的往返文本。
        /// </summary>
        public static bool TryCreateCoordinateWriteValue(
            double sourceValue,
            string preferredText,
            int decimals,
            bool roundOutput,
            out double quantizedValue,
            out string canonicalText)
        {
            quantizedValue = 0d;
            canonicalText = null;

            if (double.IsNaN(sourceValue) || double.IsInfinity(sourceValue))
            {
                return false;
            }

            decimals = ClampInt(decimals, 0, MaxHighPrecisionDecimals);

            // The preferred text is used only if it parses to the very same double as sourceValue.
            // It is then reformatted at decimals places, so a preferred "22.12345" at 7 places
            // becomes "22.1234500". With fewer places, the returned value is the double of the
            // shortened text, not sourceValue.
            string working = NormalizeDecimalSeparator((preferredText ?? string.Empty).Trim());
            if (working.Length > 0)
            {
                double preferredValue;
                if (CommercialHighPrecisionMath.TryParseCanonicalDouble(working, out preferredValue) &&
                    !double.IsNaN(preferredValue) &&
                    !double.IsInfinity(preferredValue) &&
                    SameCoordinateValue(preferredValue, sourceValue))
                {
                    // Any exception while reformatting the preferred text is swallowed, and the
                    // sourceValue path below is used instead.
                    try
                    {
                        string preserved = FormatScaledDecimal(ParseExactScaledDecimal(working), decimals, roundOutput);
                        double preservedValue;
                        if (CommercialHighPrecisionMath.TryParseCanonicalDouble(preserved, out preservedValue) &&
                            !double.IsNaN(preservedValue) &&
                            !double.IsInfinity(preservedValue))
                        {
                            quantizedValue = preservedValue;
                            canonicalText = preserved;
                            return true;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            // Fallback: the "R" round-trip text of sourceValue, which may be in exponent form such
            // as "1E-05", is parsed exactly and formatted at decimals places.
            string generated = FormatScaledDecimal(
                ParseExactScaledDecimal(sourceValue.ToString("R", CultureInfo.InvariantCulture)),
                decimals,
                roundOutput);

            double generatedValue;
            if (!CommercialHighPrecisionMath.TryParseCanonicalDouble(generated, out generatedValue) ||
                double.IsNaN(generatedValue) || double.IsInfinity(generatedValue))
            {
                return false;
            }

            quantizedValue = generatedValue;
            canonicalText = generated;
            return true;
        }

        /// <summary>
        /// Returns true only when the trimmed text has an optional sign, ASCII digits and exactly
        /// decimals fractional digits, and parses to the same double as expectedValue. No separator
        /// normalization is done, so a comma fails the format test.
        /// </summary>
        public static bool TryValidateFixedCoordinateText(string text, int decimals, double expectedValue)
        {
            if (double.IsNaN(expectedValue) || double.IsInfinity(expectedValue))
            {
                return false;
            }

            decimals = ClampInt(decimals, 0, MaxHighPrecisionDecimals);
            string working = (text ?? string.Empty).Trim();
            double parsedValue;
            return HasExactFixedScale(working, decimals) &&
                   CommercialHighPrecisionMath.TryParseCanonicalDouble(working, out parsedValue) &&
                   !double.IsNaN(parsedValue) &&
                   !double.IsInfinity(parsedValue) &&
                   SameCoordinateValue(parsedValue, expectedValue);
        }

        /// <summary>
        /// 没有有效输入文本时，选择最短的 round-trippable 十进制文本。
        ///
        /// 这样程序不会把 -104.1776843456727 截断成 -104.1776843456，也不会补几十位 0。
        /// 用户显式输入的多精度文本会尽量通过 preferred text 原样保留。
        /// </summary>
        public static bool TryCreateExactCoordinateWriteValue(
            double sourceValue,
            string preferredText,
            out double exactValue,
            out string canonicalText)
        {
            exactValue = 0d;
            canonicalText = null;

            if (double.IsNaN(sourceValue) || double.IsInfinity(sourceValue))
            {
                return false;
            }

            // The preferred text is checked after separator normalization but is returned only
            // trimmed, without reformatting or padding. exactValue is sourceValue itself.
            string working = (preferredText ?? string.Empty).Trim();
            if (working.Length > 0)
            {
                double preferredValue;
                if (CommercialHighPrecisionMath.TryParseCanonicalDouble(NormalizeDecimalSeparator(working), out preferredValue) &&
                    !double.IsNaN(preferredValue) &&
                    !double.IsInfinity(preferredValue) &&
                    SameCoordinateValue(preferredValue, sourceValue))
                {
                    exactValue = sourceValue;
                    canonicalText = working;
                    return true;
                }
            }

            // Without usable preferred text, the "R" text is returned only after it parses back to
            // the identical double.
            canonicalText = sourceValue.ToString("R", CultureInfo.InvariantCulture);
            double parsedValue;
            if (!CommercialHighPrecisionMath.TryParseCanonicalDouble(canonicalText, out parsedValue) || !SameCoordinateValue(parsedValue, sourceValue))
            {
                canonicalText = null;
                return false;
            }

            exactValue = sourceValue;
            return true;
        }


        /// <summary>
        /// Bitwise equality of two doubles, except that 0.0 and -0.0 count as equal. Every caller
        /// has already ruled out NaN for at least one argument, so a NaN never compares equal here.
        /// </summary>
        private static bool SameCoordinateValue(double first, double second)
        {
            if (first == 0d && second == 0d)
            {
                return true;
            }

            return BitConverter.DoubleToInt64Bits(first) == BitConverter.DoubleToInt64Bits(second);
        }

        /// <summary>
        /// 创建一个严格等于 sourceValue 的坐标写回文本。不能用于普通显示格式化。
        /// </summary>
        public static bool TryCreateRoundTripCoordinateWriteValue(
            double sourceValue,
            out double exactValue,
            out string canonicalText)
        {
            exactValue = 0d;
            canonicalText = null;

            if (double.IsNaN(sourceValue) || double.IsInfinity(sourceValue))
            {
                return false;
            }

            // Applies the same round-trip rule as the fallback of
            // TryCreateExactCoordinateWriteValue, without any preferred text.
            canonicalText = sourceValue.ToString("R", CultureInfo.InvariantCulture);
            double parsedValue;
            if (!CommercialHighPrecisionMath.TryParseCanonicalDouble(canonicalText, out parsedValue) ||
                double.IsNaN(parsedValue) || double.IsInfinity(parsedValue))
            {
                return false;
            }

            // 保证 -0 / +0 之间的比较不被视为不同。
            if (sourceValue != 0d || parsedValue != 0d)
            {
                if (BitConverter.DoubleToInt64Bits(sourceValue) != BitConverter.DoubleToInt64Bits(parsedValue))
                {
                    return false;
                }
            }

            exactValue = sourceValue;
            return true;
        }


        /// <summary>
        /// Rounds canonical text half-up to min(outputDecimals, 26) places for decimal.TryParse.
        /// For example, "12.3456789" with outputDecimals 4 gives "12.3457".
        /// </summary>
        private static string BuildDecimalBridgeText(string canonicalText, int outputDecimals)
        {
            ScaledDecimal value = ParseExactScaledDecimal(canonicalText);
            int scale = Math.Min(ClampInt(outputDecimals, 0, MaxHighPrecisionDecimals), DecimalServiceBridgeDecimals);
            return FormatScaledDecimal(value, scale, true);
        }

        /// <summary>
        /// Checks the shape sign, digits, then '.' and digits, with exactly decimals fractional
        /// digits and at least one integer digit. For 3 places, "-1.250" passes while "1.25" and
        /// ".250" fail. For 0 places, any dot fails.
        /// </summary>
        private static bool HasExactFixedScale(string text, int decimals)
        {
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            int index = text[0] == '+' || text[0] == '-' ? 1 : 0;
            if (index >= text.Length)
            {
                return false;
            }

            int dot = text.IndexOf('.', index);
            if (decimals == 0)
            {
                if (dot >= 0) return false;
                for (int i = index; i < text.Length; i++)
                {
                    if (text[i] < '0' || text[i] > '9') return false;
                }
                return true;
            }

            if (dot <= index || text.Length - dot - 1 != decimals)
            {
                return false;
            }

            for (int i = index; i < text.Length; i++)
            {
                if (i == dot) continue;
                if (text[i] < '0' || text[i] > '9') return false;
            }
            return true;
        }



        /// <summary>
        /// Picks the range from the coordinate name: 90 if it contains 纬 or, ignoring case, "lat";
        /// otherwise 180 if it contains 经, "lon" or "lng"; otherwise 0, meaning no limit. The
        /// latitude test runs first, so a name that matches both gets 90.
        /// </summary>
        private static int GetCoordinateAbsoluteLimit(string coordinateName)
        {
            string normalized = (coordinateName ?? string.Empty).Trim();
            string lower = normalized.ToLowerInvariant();
            if (normalized.IndexOf("纬", StringComparison.Ordinal) >= 0 ||
                lower.IndexOf("lat", StringComparison.Ordinal) >= 0)
            {
                return 90;
            }

            if (normalized.IndexOf("经", StringComparison.Ordinal) >= 0 ||
                lower.IndexOf("lon", StringComparison.Ordinal) >= 0 ||
                lower.IndexOf("lng", StringComparison.Ordinal) >= 0)
            {
                return 180;
            }

            return 0;
        }

        /// <summary>
        /// Builds the range error text and falls back to a generic coordinate label when the name
        /// is blank.
        /// </summary>
        private static string BuildCoordinateRangeMessage(string coordinateName, int limit)
        {
            return (string.IsNullOrWhiteSpace(coordinateName) ? "坐标" : coordinateName) +
                   "必须在 [-" + limit.ToString(CultureInfo.InvariantCulture) + ", " +
                   limit.ToString(CultureInfo.InvariantCulture) + "] 范围内。";
        }

        /// <summary>
        /// Turns an exception message into a suffix with a leading space, or into an empty string
        /// when there is no message.
        /// </summary>
        private static string AppendMathReason(Exception ex)
        {
            string message = ex == null ? string.Empty : (ex.Message ?? string.Empty).Trim();
            return message.Length == 0 ? string.Empty : (" " + message);
        }

        /// <summary>
        /// Compares magnitudes only, so the sign is ignored and the test covers both hemispheres.
        /// The limit is shifted to the value's scale: 89.5 is Abs "895" at scale 1, compared with
        /// "900", and passes. A negative limit always fails.
        /// </summary>
        private static bool IsScaledWithinAbsoluteIntegerLimit(ScaledDecimal value, int limit)
        {
            if (limit < 0)
            {
                return false;
            }

            // 输入可以带小数，但绝对值不得超过限制。
            // 例如 90.0000000001 是非法的；89.9999999999 是合法的。
            string limitScaled = MulAbsByPow10(limit.ToString(CultureInfo.InvariantCulture), value.Scale);
            return CompareAbs(value.Abs, limitScaled) <= 0;
        }

        /// <summary>
        /// Only minutes and seconds are checked. The degree field may be negative, and values of 60
        /// or more are not rejected here, so 10°75' is read as 11.25°.
        /// </summary>
        private static void ValidateExactDmsFields(ScaledDecimal deg, ScaledDecimal min, ScaledDecimal sec)
        {
            if (min.Sign < 0 || sec.Sign < 0)
            {
                throw new ArgumentOutOfRangeException(null, "分和秒不能为负数。负半球只在度字段使用负号。");
            }
        }

        /// <summary>
        /// DMS 度字段的绝对值，按公共小数位对齐。符号由度字段的负号单独处理。
        /// </summary>
        private static string GetEffectiveDmsDegreeAbs(ScaledDecimal deg, ScaledDecimal min, ScaledDecimal sec, int commonScale)
        {
            return RescaleAbs(deg.Abs, deg.Scale, commonScale, false);
        }

        /// <summary>
        /// DMS 的总秒数 = 度 * 3600 + 分 * 60 + 秒。返回值只是按 commonScale 缩放的绝对值；
        /// 符号由调用方根据度字段处理。
        /// </summary>
        private static string BuildExactDmsTotalSecondsScaled(ScaledDecimal deg, ScaledDecimal min, ScaledDecimal sec, out int commonScale)
        {
            // Example: degrees 1.5, minutes 30 and seconds 0.25 give commonScale 2 and digit
            // strings 150, 3000 and 25. The total is 540000 + 180000 + 25 = 720025, that is
            // 7200.25 seconds.
            ValidateExactDmsFields(deg, min, sec);
            commonScale = Math.Max(deg.Scale, Math.Max(min.Scale, sec.Scale));
            string degAbs = GetEffectiveDmsDegreeAbs(deg, min, sec, commonScale);
            string minAbs = RescaleAbs(min.Abs, min.Scale, commonScale, false);
            string secAbs = RescaleAbs(sec.Abs, sec.Scale, commonScale, false);

            string degSeconds = MulAbsByInt(degAbs, 3600);
            string minSeconds = MulAbsByInt(minAbs, 60);
            return AddAbs(AddAbs(degSeconds, minSeconds), secAbs);
        }

        /// <summary>
        /// The limit is scaled the same way. For 90°0'0.1" the total is 3240001 at scale 1, against
        /// a limit of 3240000, so the check fails.
        /// </summary>
        private static bool IsDmsWithinAbsoluteIntegerLimit(ScaledDecimal deg, ScaledDecimal min, ScaledDecimal sec, int limit)
        {
            int scale;
            string totalSeconds = BuildExactDmsTotalSecondsScaled(deg, min, sec, out scale);
            string limitSeconds = MulAbsByPow10((limit * 3600).ToString(CultureInfo.InvariantCulture), scale);
            return CompareAbs(totalSeconds, limitSeconds) <= 0;
        }

        /// <summary>
        /// Returns true if any of the three DMS boxes has non-whitespace content.
        /// </summary>
        private static bool HasAnyDmsInput(string sdeg, string smin, string ssec)
        {
            return !string.IsNullOrWhiteSpace(sdeg) ||
                   !string.IsNullOrWhiteSpace(smin) ||
                   !string.IsNullOrWhiteSpace(ssec);
        }

        /// <summary>
        /// 多栏输入的精确解析：度 + 分/60 + 秒/3600 = 十进制度。
        /// 分/秒只能为非负数，度字段的负号决定结果符号。
        /// TryParseDms 保留旧的 out decimal 签名。
        /// </summary>
        private static bool TryParseDms(string sdeg, string smin, string ssec, out decimal valueDeg)
        {
            valueDeg = 0m;
            sdeg = (sdeg ?? string.Empty).Trim();
            smin = (smin ?? string.Empty).Trim();
            ssec = (ssec ?? string.Empty).Trim();

            if (string.IsNullOrEmpty(sdeg))
            {
                return false;
            }

            try
            {
                ScaledDecimal deg = ParseExactScaledDecimal(sdeg);
                ScaledDecimal min = string.IsNullOrEmpty(smin) ? new ScaledDecimal(0, "0", 0) : ParseExactScaledDecimal(smin);
                ScaledDecimal sec = string.IsNullOrEmpty(ssec) ? new ScaledDecimal(0, "0", 0) : ParseExactScaledDecimal(ssec);
                bool negativeDegrees = HasLeadingNegativeSign(sdeg);

                // The value is rounded to 26 places before decimal.TryParse. Negative minutes or
                // seconds throw inside the formatter and end as false.
                string combined = FormatDmsDecimalExact(deg, min, sec, DecimalServiceBridgeDecimals, true, negativeDegrees);
                return decimal.TryParse(combined, NumberStyles.Float, CultureInfo.InvariantCulture, out valueDeg);
            }
            catch
            {
                valueDeg = 0m;
                return false;
            }
        }


        /// <summary>
        /// Parses exactly, rounds half-up to 26 places, then calls decimal.TryParse. Any parse
        /// error returns false with value 0, and no range check is made.
        /// </summary>
        private static bool TryParseCoordinateDecimalText(string text, out decimal value)
        {
            value = 0m;
            try
            {
                string canonical = FormatScaledDecimal(ParseExactScaledDecimal(text), DecimalServiceBridgeDecimals, true);
                return decimal.TryParse(canonical, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            }
            catch
            {
                value = 0m;
                return false;
            }
        }

        /// <summary>
        /// Looks only at the first non-space character of the raw text, so "-0" counts as negative
        /// even though its parsed Sign is 0.
        /// </summary>
        private static bool HasLeadingNegativeSign(string text)
        {
            string trimmed = (text ?? string.Empty).Trim();
            return trimmed.StartsWith("-", StringComparison.Ordinal);
        }

        /// <summary>
        /// 将十进制按 度/分/秒 展开，并按精度截断/四舍五入。
        /// </summary>
        private static void DecimalToDmsScaled(
            ScaledDecimal value,
            int outDecimals,
            bool useRound,
            out string degText,
            out string minText,
            out string secText)
        {
            // Works at the input's own scale. Whole degrees are Abs with Scale digits dropped, the
            // remainder times 60 gives minutes at the same scale, and so on, so seconds stay exact
            // until the final rescale. Example: 30.26 is Abs 3026 at scale 2, giving degrees 30,
            // then 26 × 60 = 1560 (15.60 minutes), minutes 15, then 60 × 60 = 3600 (36.00
            // seconds).
            outDecimals = ClampInt(outDecimals, 0, MaxHighPrecisionDecimals);

            // A negative input keeps its sign on the degree text only, while minutes and seconds
            // are always unsigned. At zero places, -0.5 becomes "-0", "30", "0".
            int sign = value.Sign < 0 ? -1 : 1;
            string abs = NormalizeAbs(value.Abs);
            int scale = value.Scale;

            string degAbs = DivAbsByPow10(abs, scale);
            string degAbsRebuilt = MulAbsByPow10(degAbs, scale);
            string minPart = MulAbsByInt(SubAbs(abs, degAbsRebuilt), 60);

            string minAbs = DivAbsByPow10(minPart, scale);
            string minAbsRebuilt = MulAbsByPow10(minAbs, scale);
            string secPart = MulAbsByInt(SubAbs(minPart, minAbsRebuilt), 60);
            string secAbs = RescaleAbs(secPart, scale, outDecimals, useRound);
            string secLimit = "60" + new string('0', outDecimals);

            // 当 60 秒因为舍入超过阈值时，只向分/度进位，绝不通过浮点判断。
            if (CompareAbs(secAbs, secLimit) >= 0)
            {
                // Example: 10.9999999 at zero places rounds 59.99964 seconds up to 60. That
                // carries into minutes, making 60, which carries into degrees, giving 11, 0, 0.
                secAbs = "0";
                minAbs = AddAbs(minAbs, "1");
            }

            if (CompareAbs(minAbs, "60") >= 0)
            {
                minAbs = "0";
                degAbs = AddAbs(degAbs, "1");
            }

            if (sign < 0 && !IsZeroAbs(abs))
            {
                degText = "-" + NormalizeAbs(degAbs);
            }
            else
            {
                degText = NormalizeAbs(degAbs);
            }
            minText = NormalizeAbs(minAbs);
            // Seconds are always written with exactly outDecimals places, while degrees and
            // minutes are whole numbers.
            secText = FormatScaledAbs(secAbs, outDecimals, 1);
        }

        /// <summary>
        /// Parses an optional sign, digits, an optional '.' fraction and an optional e or E integer
        /// exponent into a ScaledDecimal without rounding, after the decimal separator has been
        /// normalized. The exponent only shifts Scale, and trailing fraction zeros are trimmed.
        /// Example: "12.3400e1" gives digits 123400 at scale 4 − 1 = 3, trimmed to 1234 at scale 1,
        /// that is 123.4.
        /// </summary>
        private static ScaledDecimal ParseExactScaledDecimal(string text)
        {
            string working = NormalizeScalarNumberForParse(text);
            if (working.Length == 0)
            {
                throw new FormatException("无法解析数字: " + EscapeForError(text));
            }

            working = NormalizeDecimalSeparator(working);
            int sign = 1;
            if (working.StartsWith("+", StringComparison.Ordinal))
            {
                working = working.Substring(1);
            }
            else if (working.StartsWith("-", StringComparison.Ordinal))
            {
                sign = -1;
                working = working.Substring(1);
            }

            int exponent = 0;
            // The exponent starts at the first e or E. int.TryParse reads any sign it has, and a
            // non-integer exponent fails.
            int expIndex = working.IndexOfAny(new[] { 'e', 'E' });
            if (expIndex >= 0)
            {
                string expText = working.Substring(expIndex + 1);
                working = working.Substring(0, expIndex);
                if (!int.TryParse(expText, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out exponent))
                {
                    throw new FormatException("无法解析数字: " + EscapeForError(text));
                }
            }

            int dot = working.IndexOf('.');
            string intPart = dot >= 0 ? working.Substring(0, dot) : working;
            string fracPart = dot >= 0 ? working.Substring(dot + 1) : string.Empty;
            // An empty integer part, as in ".5", is read as 0.
            if (intPart.Length == 0)
            {
                intPart = "0";
            }

            if (!AllDigits(intPart) || !AllDigits(fracPart))
            {
                throw new FormatException("无法解析数字: " + EscapeForError(text));
            }

            // Inputs with more than 4096 digits, or an exponent beyond ±4096, are refused, so
            // padding by the exponent cannot produce huge strings.
            if (intPart.Length + fracPart.Length > 4096 || Math.Abs((long)exponent) > 4096)
            {
                throw new FormatException("数字长度或指数过大。");
            }

            string abs = NormalizeAbs(intPart + fracPart);
            int scale = fracPart.Length - exponent;
            // A negative scale from a large exponent is folded into the digits, so "1e5" becomes
            // 100000 at scale 0 and Scale is never negative.
            if (scale < 0)
            {
                abs = abs + new string('0', -scale);
                scale = 0;
            }

            // Trailing zeros are removed only while Scale stays positive, so 1000 at scale 0 keeps
            // its zeros.
            while (scale > 0 && abs.Length > 1 && abs[abs.Length - 1] == '0')
            {
                abs = abs.Substring(0, abs.Length - 1);
                scale--;
            }

            return new ScaledDecimal(sign, abs, scale);
        }

        /// <summary>
        /// Divides the exact total seconds by 3600 once and keeps the integer remainder, so the
        /// quotient can be extended or rounded without loss. The result is negative when the degree
        /// text starts with '-' or the degree value is negative.
        /// </summary>
        private static string FormatDmsDecimalExact(ScaledDecimal deg, ScaledDecimal min, ScaledDecimal sec, int decimals, bool round, bool negativeDegrees)
        {
            decimals = ClampInt(decimals, 0, MaxHighPrecisionDecimals);
            int commonScale;
            string scaledSeconds = BuildExactDmsTotalSecondsScaled(deg, min, sec, out commonScale);
            int remainder;
            string scaledDecimalAbs = QuantizeQuotientWithRemainder(DivAbsByIntWithRemainder(scaledSeconds, 3600, out remainder), commonScale, remainder, 3600, decimals, round);
            int sign = negativeDegrees || deg.Sign < 0 ? -1 : 1;
            return FormatScaledAbs(scaledDecimalAbs, decimals, sign);
        }

        /// <summary>
        /// The true value is (quotient + remainder/divisor) × 10^-quotientScale. To reach
        /// targetScale, it either appends digits by further long division of the remainder or drops
        /// digits; with round set, it adds one when the discarded part is at least half a unit.
        /// Example: 0°0'1" at 5 places is 0 with remainder 1. Then 1 × 10^5 / 3600 gives 27 with
        /// remainder 2800, and 2800 × 2 ≥ 3600 rounds it to 28, that is 0.00028.
        /// </summary>
        private static string QuantizeQuotientWithRemainder(string quotient, int quotientScale, int remainder, int divisor, int targetScale, bool round)
        {
            quotient = NormalizeAbs(quotient);
            if (targetScale >= quotientScale)
            {
                int upscale = targetScale - quotientScale;
                string up = MulAbsByPow10(quotient, upscale);
                int upRemainder;
                string exactRemainder = DivAbsByIntWithRemainder(MulAbsByPow10(remainder.ToString(CultureInfo.InvariantCulture), upscale), divisor, out upRemainder);
                up = AddAbs(up, exactRemainder);
                if (round && upRemainder * 2 >= divisor)
                {
                    up = AddAbs(up, "1");
                }
                return NormalizeAbs(up);
            }

            // Down-scaling example: 1.25° at one place has quotient 125 at scale 2 and remainder
            // 0. Dropping one digit leaves 12 with 5 dropped, and 5 × 3600 × 2 = 36000 meets 10 ×
            // 3600, so it rounds to 13, that is 1.3.
            int downscale = quotientScale - targetScale;
            string q = DivAbsByPow10(quotient, downscale);
            string qRebuilt = MulAbsByPow10(q, downscale);
            string rem = SubAbs(quotient, qRebuilt);

            if (round)
            {
                // 判断 (rem + remainder / divisor) / 10^downscale >= 0.5
                string left = MulAbsByInt(AddAbs(MulAbsByInt(rem, divisor), remainder.ToString(CultureInfo.InvariantCulture)), 2);
                string right = MulAbsByInt(MulAbsByPow10("1", downscale), divisor);
                if (CompareAbs(left, right) >= 0)
                {
                    q = AddAbs(q, "1");
                }
            }
            return NormalizeAbs(q);
        }

        /// <summary>
        /// Schoolbook long division of a digit string by a positive int, one digit at a time, so
        /// 108936 / 3600 gives 30 with remainder 936. rem × 10 + digit must fit in an int, which
        /// holds for the divisor 3600 that the callers pass.
        /// </summary>
        private static string DivAbsByIntWithRemainder(string a, int d, out int remainder)
        {
            a = NormalizeAbs(a);
            if (d <= 0) throw new ArgumentOutOfRangeException("d");

            int rem = 0;
            StringBuilder sb = new StringBuilder(a.Length);
            for (int i = 0; i < a.Length; i++)
            {
                int cur = rem * 10 + (a[i] - '0');
                sb.Append((char)('0' + (cur / d)));
                rem = cur % d;
            }
            remainder = rem;
            return NormalizeAbs(sb.ToString());
        }

        /// <summary>
        /// Makes '.' the decimal point. The full-width comma becomes '.', the current culture's
        /// decimal separator becomes '.', and if no '.' remains, every ASCII comma becomes '.'. So
        /// a lone "1,5" reads as 1.5 under any culture.
        /// </summary>
        private static string NormalizeDecimalSeparator(string s)
        {
            s = (s ?? string.Empty).Replace('，', '.');
            string sep = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            if (!string.IsNullOrEmpty(sep) && sep != ".")
            {
                s = s.Replace(sep, ".");
            }
            if (s.IndexOf('.') < 0 && s.IndexOf(',') >= 0)
            {
                s = s.Replace(',', '.');
            }
            return s;
        }

        /// <summary>
        /// Applies value.Sign after rescaling the magnitude, so rounding is half away from zero:
        /// -12.35 at one place gives -12.4.
        /// </summary>
        private static string FormatScaledDecimal(ScaledDecimal value, int decimals, bool useRound)
        {
            decimals = ClampInt(decimals, 0, MaxHighPrecisionDecimals);
            string scaled = RescaleAbs(value.Abs, value.Scale, decimals, useRound);
            return FormatScaledAbs(scaled, decimals, value.Sign);
        }

        /// <summary>
        /// Inserts the point scale digits from the right and pads with leading zeros so there is at
        /// least one integer digit, so ("5", 3, -1) gives "-0.005". A zero magnitude never gets a
        /// minus sign, so ("0", 2, -1) gives "0.00".
        /// </summary>
        private static string FormatScaledAbs(string scaledAbs, int scale, int sign)
        {
            scaledAbs = NormalizeAbs(scaledAbs);
            bool isZero = IsZeroAbs(scaledAbs);
            if (scale <= 0)
            {
                return (sign < 0 && !isZero ? "-" : string.Empty) + scaledAbs;
            }

            if (scaledAbs.Length <= scale)
            {
                scaledAbs = new string('0', scale - scaledAbs.Length + 1) + scaledAbs;
            }

            int split = scaledAbs.Length - scale;
            string intPart = scaledAbs.Substring(0, split);
            string frac = scaledAbs.Substring(split);
            intPart = TrimLeadingZeros(intPart);
            if (intPart.Length == 0)
            {
                intPart = "0";
            }
            return (sign < 0 && !isZero ? "-" : string.Empty) + intPart + "." + frac;
        }

        /// <summary>
        /// Changes the number of implied decimals of a magnitude. Increasing appends zeros.
        /// Decreasing drops the low digits and, with round set, adds one when the first dropped
        /// digit is 5 or more, which is exact half-up. Example: 12350 from scale 3 to 1 keeps 123,
        /// drops 50 and rounds to 124 (12.4).
        /// </summary>
        private static string RescaleAbs(string abs, int fromScale, int toScale, bool round)
        {
            abs = NormalizeAbs(abs);
            if (toScale < 0) toScale = 0;
            if (fromScale == toScale)
            {
                return abs;
            }

            if (fromScale < toScale)
            {
                return NormalizeAbs(abs + new string('0', toScale - fromScale));
            }

            int cut = fromScale - toScale;
            string intPart;
            string fracPart;
            // When every digit is dropped, the integer part is 0 and the dropped digits are
            // left-padded, so 0.04 at zero places gives 0 and 0.5 gives 1.
            if (abs.Length <= cut)
            {
                intPart = "0";
                fracPart = new string('0', cut - abs.Length) + abs;
            }
            else
            {
                intPart = abs.Substring(0, abs.Length - cut);
                fracPart = abs.Substring(abs.Length - cut);
            }

            if (round && fracPart.Length > 0 && fracPart[0] >= '5')
            {
                intPart = AddAbs(intPart, "1");
            }

            return NormalizeAbs(intPart);
        }

        /// <summary>
        /// Adds two magnitudes digit by digit from the right and continues while a carry remains,
        /// so 999 + 1 gives 1000.
        /// </summary>
        private static string AddAbs(string a, string b)
        {
            a = NormalizeAbs(a);
            b = NormalizeAbs(b);
            int i = a.Length - 1;
            int j = b.Length - 1;
            int carry = 0;
            StringBuilder sb = new StringBuilder(Math.Max(a.Length, b.Length) + 1);

            while (i >= 0 || j >= 0 || carry != 0)
            {
                int x = i >= 0 ? a[i--] - '0' : 0;
                int y = j >= 0 ? b[j--] - '0' : 0;
                int sum = x + y + carry;
                sb.Append((char)('0' + (sum % 10)));
                carry = sum / 10;
            }

            return NormalizeAbs(ReverseString(sb.ToString()));
        }

        /// <summary>
        /// Computes a − b for magnitudes with a ≥ b; a smaller a throws InvalidOperationException.
        /// Each borrow is taken from the next digit of a on the following step.
        /// </summary>
        private static string SubAbs(string a, string b)
        {
            a = NormalizeAbs(a);
            b = NormalizeAbs(b);
            if (CompareAbs(a, b) < 0)
            {
                throw new InvalidOperationException("内部十进制计算出现负绝对值。 ");
            }

            int i = a.Length - 1;
            int j = b.Length - 1;
            int borrow = 0;
            StringBuilder sb = new StringBuilder(a.Length);

            while (i >= 0)
            {
                int x = a[i--] - '0' - borrow;
                int y = j >= 0 ? b[j--] - '0' : 0;
                if (x < y)
                {
                    x += 10;
                    borrow = 1;
                }
                else
                {
                    borrow = 0;
                }
                sb.Append((char)('0' + (x - y)));
            }

            return NormalizeAbs(ReverseString(sb.ToString()));
        }

        /// <summary>
        /// Multiplies by a non-negative int. A step's carry may exceed 9, so the leftover carry is
        /// written out digit by digit at the end: 999 × 60 gives 59940.
        /// </summary>
        private static string MulAbsByInt(string a, int m)
        {
            a = NormalizeAbs(a);
            if (m == 0 || IsZeroAbs(a))
            {
                return "0";
            }
            if (m < 0)
            {
                throw new ArgumentOutOfRangeException("m");
            }

            int carry = 0;
            StringBuilder sb = new StringBuilder(a.Length + 8);
            for (int i = a.Length - 1; i >= 0; i--)
            {
                int digit = (a[i] - '0') * m + carry;
                sb.Append((char)('0' + (digit % 10)));
                carry = digit / 10;
            }

            while (carry > 0)
            {
                sb.Append((char)('0' + (carry % 10)));
                carry /= 10;
            }

            return NormalizeAbs(ReverseString(sb.ToString()));
        }

        /// <summary>
        /// Integer division by 10^pow by dropping digits: 1234 with pow 2 gives 12, and 12 with pow
        /// 3 gives 0.
        /// </summary>
        private static string DivAbsByPow10(string a, int pow)
        {
            a = NormalizeAbs(a);
            if (pow <= 0) return a;
            if (a.Length <= pow) return "0";
            return NormalizeAbs(a.Substring(0, a.Length - pow));
        }

        /// <summary>
        /// Multiplies by 10^pow by appending zeros. Zero stays "0", and a pow of 0 or less changes
        /// nothing.
        /// </summary>
        private static string MulAbsByPow10(string a, int pow)
        {
            a = NormalizeAbs(a);
            if (IsZeroAbs(a)) return "0";
            if (pow <= 0) return a;
            return a + new string('0', pow);
        }

        /// <summary>
        /// Correct only because both sides are normalized: without leading zeros the longer string
        /// is the larger number, and equal lengths compare digit by digit.
        /// </summary>
        private static int CompareAbs(string a, string b)
        {
            a = NormalizeAbs(a);
            b = NormalizeAbs(b);
            if (a.Length != b.Length)
            {
                return a.Length < b.Length ? -1 : 1;
            }
            return string.CompareOrdinal(a, b);
        }

        /// <summary>
        /// Canonical magnitude: leading zeros are removed, and null or empty reads as "0".
        /// </summary>
        private static string NormalizeAbs(string s)
        {
            s = TrimLeadingZeros(s ?? "0");
            return s.Length == 0 ? "0" : s;
        }

        /// <summary>
        /// Keeps the last character even when it is '0', so "000" becomes "0" rather than empty.
        /// </summary>
        private static string TrimLeadingZeros(string s)
        {
            if (string.IsNullOrEmpty(s)) return "0";
            int i = 0;
            while (i < s.Length - 1 && s[i] == '0') i++;
            return s.Substring(i);
        }

        /// <summary>
        /// Returns true when every character is '0'. An empty string also counts as zero.
        /// </summary>
        private static bool IsZeroAbs(string s)
        {
            s = s ?? "0";
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '0') return false;
            }
            return true;
        }

        /// <summary>
        /// An empty string counts as all digits here, which lets a missing fraction part pass; null
        /// fails.
        /// </summary>
        private static bool AllDigits(string s)
        {
            if (s == null) return false;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] < '0' || s[i] > '9') return false;
            }
            return true;
        }

        private static string ReverseString(string s)
        {
            char[] chars = s.ToCharArray();
            Array.Reverse(chars);
            return new string(chars);
        }

        /// <summary>
        /// Clamps into [min, max]. This is how precision counts are forced into range without an
        /// error.
        /// </summary>
        private static int ClampInt(int value, int min, int max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// 单栏数字解析前的输入预处理。
        /// 把全角空格视为空白并去除两端空白；以空白分隔的多个片段必须完全相同，否则报错。
        /// </summary>
        private static string NormalizeScalarNumberForParse(string text)
        {
            string raw = text ?? string.Empty;
            string interior = raw.Replace('\u3000', ' ').Trim();
            if (interior.Length == 0)
            {
                return string.Empty;
            }

            // 输入框不允许“数字 空格 数字/换行 数字”拼接。这里仍然按空白把
            // 复制内容拆出来，用户粘贴整列时可以去重；若不是唯一数字，马上报错
            // 而不是把 "1 2" 解析成 "12"。
            string[] tokens = SplitNonEmptyWhiteSpace(interior);
            if (tokens.Length <= 1)
            {
                return interior;
            }
            string first = tokens[0];
            for (int i = 1; i < tokens.Length; i++)
            {
                if (!string.Equals(first, tokens[i], StringComparison.Ordinal))
                {
                    throw new FormatException("无法解析数字: 输入框包含换行、空格或多个数字，请每个输入框只填写一个数字。原始内容: " + EscapeForError(raw));
                }
            }
            // Example: a pasted "12.5\n12.5" collapses to "12.5".
            return first;
        }

        /// <summary>
        /// A null separator array makes String.Split break on any whitespace character.
        /// </summary>
        private static string[] SplitNonEmptyWhiteSpace(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return new string[0];
            }
            return s.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        }
        /// <summary>
        /// Shows carriage returns, line feeds and tabs as escape sequences, so the error text stays
        /// on one line.
        /// </summary>
        private static string EscapeForError(string s)
        {
            return (s ?? string.Empty).Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");
        }
    }

}
