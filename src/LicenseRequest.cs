/*
 * Reads a license request file and turns it into a LicenseRequest only if it matches the protocol
 * exactly: bounded size, strict UTF-8, one JSON object with exactly the five expected keys, the
 * locked schema and product, lowercase hex identifiers and a strict UTC timestamp. LoadFromFile
 * only reads the bytes and hands them to Parse; every failure, including a read error, surfaces as
 * JsonException with a message meant for display.
 */
using System;
using System.IO;
using System.Text;

namespace TongueFaceLearn.LicenseIssuer
{
    /// <summary>
    /// 申请文件的确定性解析。
    /// 以 UTF-8 文件承载、单个 JSON 对象，五个字段：
    ///   schema / product / requestId / device / createdAt。
    /// 严格策略：恰好 5 个字段 + schema=1 + product 锁定 + requestId/device 32/64 位十六进制 +
    /// createdAt UTC ISO8601（7 位小数）+ 大小上限 + 非法 UTF-8 硬失败。
    /// </summary>
    public sealed class LicenseRequest
    {
        /// <summary>32 位小写 UUID（无连字符）原样。</summary>
        public string RequestId;
        /// <summary>64 位小写十六进制 SHA-256 摘要。</summary>
        public string Device;
        public DateTime CreatedAt;

        /// <summary>前 16 位 + … + 后 8 位，便于 UI 核验。</summary>
        public string DeviceShort
        {
            // Needs Device to be set; for a Parse result it has 64 characters, so this shows
            // characters 0 to 15, an ellipsis, then characters 56 to 63.
            get { return Device.Substring(0, 16) + "…" + Device.Substring(Device.Length - 8); }
        }

        public static LicenseRequest LoadFromFile(string path)
        {
            byte[] bytes;
            // Any read error is rewrapped so callers handle one exception type, keeping the
            // original message in the text.
            try { bytes = File.ReadAllBytes(path); }
            catch (Exception ex) { throw new JsonException("无法读取申请文件: " + ex.Message); }
            return Parse(bytes);
        }

        public static LicenseRequest Parse(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
                throw new JsonException("申请文件为空");
            // The size check runs on raw bytes before decoding, so an oversized file is never
            // parsed; 65536 bytes pass, 65537 fail.
            if (bytes.Length > Protocol.MaxFileBytes)
                throw new JsonException("申请文件超过大小上限 " + Protocol.MaxFileBytes
                                        + " 字节（实际 " + bytes.Length + " 字节）");

            string text;
            try
            {
                // The second argument true makes decoding throw on invalid byte sequences instead
                // of substituting replacement characters.
                text = new UTF8Encoding(false, true).GetString(bytes); // 严格：非法 UTF-8 抛 DecoderFallbackException
            }
            catch (DecoderFallbackException)
            {
                throw new JsonException("申请文件不是合法的 UTF-8 编码");
            }

            var obj = JsonMini.ParseObject(text);

            // 字段集合严格：恰好 5 个。
            if (obj.Count != ExpectedFields.Length)
                throw new JsonException("申请文件字段数量错误：必须且只能有 " + ExpectedFields.Length
                                        + " 个字段（schema/product/requestId/device/createdAt），实际 " + obj.Count + " 个");
            // With the count already equal to five, finding each expected key proves the key set
            // matches exactly.
            foreach (var k in ExpectedFields)
            {
                if (!obj.ContainsKey(k))
                    throw new JsonException("申请文件缺少字段: " + k);
            }

            long schema = JsonMini.RequireInteger(obj, "schema", "申请文件");
            if (schema != Protocol.Schema)
                throw new JsonException("申请文件 schema 必须为 " + Protocol.Schema + "，实际为 " + schema);

            string product = JsonMini.RequireString(obj, "product", "申请文件");
            if (product != Protocol.Product)
                throw new JsonException("申请文件产品错误：期望 " + Protocol.Product + "，实际 " + product);

            // Only lowercase hex of the exact length passes, so uppercase or hyphenated UUID text
            // is rejected.
            string requestId = JsonMini.RequireString(obj, "requestId", "申请文件");
            if (!Protocol.IsHex32(requestId))
                throw new JsonException("申请文件 requestId 非法：必须是 32 位小写十六进制 UUID（无连字符）");

            string device = JsonMini.RequireString(obj, "device", "申请文件");
            if (!Protocol.IsHex64(device))
                throw new JsonException("申请文件 device 非法：必须是 64 位小写十六进制 SHA-256 摘要");

            string createdAtRaw = JsonMini.RequireString(obj, "createdAt", "申请文件");
            // CreatedAt comes back with Kind set to Utc by ParseUtcStrict.
            var createdAt = Protocol.ParseUtcStrict(createdAtRaw, "申请文件 createdAt");

            return new LicenseRequest {
                RequestId = requestId, Device = device, CreatedAt = createdAt
            };
        }

        /// <summary>
        /// Also supplies the expected field count used in Parse; as a static readonly initializer
        /// it is set before Parse can run.
        /// </summary>
        private static readonly string[] ExpectedFields =
            { "schema", "product", "requestId", "device", "createdAt" };
    }
}
