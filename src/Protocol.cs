/*
 * Holds the shared protocol constants and the exact-format checks used when reading both request
 * and license files. The hex checks accept only lowercase digits of a fixed length, and times are
 * written and read through one format with seven fractional digits and a trailing Z, so a value
 * produced by FormatUtc is accepted by ParseUtcStrict.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace TongueFaceLearn.LicenseIssuer
{
    /// <summary>
    /// 申请/许可证协议常量 + 格式校验。
    /// 格式锁定：schema=1、product=tonguefacelearn-desktop；
    /// requestId = 32 位小写十六进制（无连字符 UUID）；
    /// device = 64 位小写十六进制 SHA-256 摘要；
    /// UTC 时间 = ISO8601 "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'"，严格 7 位小数。
    /// </summary>
    public static class Protocol
    {
        public const string Product = "tonguefacelearn-desktop";
        public const int Schema = 1; // 协议格式版本
        /// <summary>
        /// Applied to the raw bytes of both file kinds and again to a license's decoded payload.
        /// </summary>
        public const int MaxFileBytes = 65536; // 文件大小上限
        public const string RequestExtension = ".tflrequest"; // 申请文件扩展名
        public const string LicenseExtension = ".license"; // 许可证文件扩展名
        public const int RsaKeyBits = 3072; // RSA 密钥长度
        public const int CustomerMaxLength = 200;

        /// <summary>UTC round-trip 格式（7 位小数 + 尾随 Z）。</summary>
        public const string UtcTimeFormat = "yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'";

        /// <summary>
        /// The anchors force a whole-string match of exactly 32 or 64 lowercase hex digits, so
        /// uppercase letters fail.
        /// </summary>
        private static readonly Regex Hex32 = new Regex("^[0-9a-f]{32}$", RegexOptions.Compiled);
        private static readonly Regex Hex64 = new Regex("^[0-9a-f]{64}$", RegexOptions.Compiled);

        /// <summary>
        /// A null input returns false instead of reaching IsMatch, which throws on null.
        /// </summary>
        public static bool IsHex32(string s) { return s != null && Hex32.IsMatch(s); }
        public static bool IsHex64(string s) { return s != null && Hex64.IsMatch(s); }

        /// <summary>格式化（强制输出 7 位小数 + Z）。</summary>
        public static string FormatUtc(DateTime utc)
        {
            // ToUniversalTime converts a Local or Unspecified value first and leaves a Utc value
            // unchanged; the invariant culture keeps digits and separators fixed.
            return utc.ToUniversalTime().ToString(UtcTimeFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>严格解析：只接受上述格式。</summary>
        public static DateTime ParseUtcStrict(string s, string fieldDesc)
        {
            if (s == null) throw new JsonException(fieldDesc + " 为 null，必须是 UTC ISO8601 字符串");
            DateTime dt;
            // The quoted Z is matched as a literal, so no time-zone adjustment happens and the
            // parsed clock time stays as written; SpecifyKind then marks it Utc.
            if (!DateTime.TryParseExact(s, UtcTimeFormat, CultureInfo.InvariantCulture,
                                        DateTimeStyles.None, out dt))
            {
                throw new JsonException(fieldDesc + " 时间格式非法，必须是形如 2026-10-08T06:00:00.0000000Z 的 UTC ISO8601");
            }
            return DateTime.SpecifyKind(dt, DateTimeKind.Utc);
        }

        /// <summary>取无连字符小写 UUID。</summary>
        public static string NewId32()
        {
            // Yields 32 characters, which is the form IsHex32 accepts.
            return Guid.NewGuid().ToString("N"); // "N" = 无连字符小写
        }
    }
}
