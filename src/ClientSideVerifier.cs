/*
 * Checks a license file in a fixed order before trusting any of its contents: size limits, an
 * outer JSON object holding exactly payload and signature as Base64 strings, an RSA SHA-256
 * signature check over the decoded payload bytes, strict parsing of the inner fields, and finally
 * the optional device and expiry checks. Every rejection is raised as JsonException, so a caller
 * needs one catch to treat any failure as refusal. Format constants and hex and time checks come
 * from Protocol, JSON reading from JsonMini, and no state is kept between calls.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace TongueFaceLearn.LicenseIssuer
{
    /// <summary>
    /// 许可证文件的确定性验证。
    /// 验证：
    ///   ① 外层 JSON 字段集合（恰好 payload + signature）；
    ///   ② RSA/SHA-256 签名覆盖原始 payload 字节（不重序列化）；
    ///   ③ 内层 schema/product 版本锁定、licenseId/device 格式锁定、必填字段、
    ///      customer 长度 1..200、issuedAt/expiresAt 7 位小数 UTC 严格格式、
    ///      过期判定与设备摘要绑定；
    ///   ④ 多余字段 / 版本不符 / 篡改 / 错误私钥 / 错误设备 全部硬失败。
    /// </summary>
    public static class ClientSideVerifier
    {
        /// <summary>验证通过后的结构化结果。</summary>
        public sealed class VerifiedLicense
        {
            /// <summary>
            /// Filled only by Verify after every check has passed, so LicenseId is always 32
            /// lowercase hex characters and Device is always 64.
            /// </summary>
            public string LicenseId;
            public string Device;
            public string Customer;
            /// <summary>
            /// Holds the parsed issuedAt with its Kind already set to Utc by ParseUtcStrict.
            /// </summary>
            public DateTime IssuedAtUtc;
            /// <summary>null 表示永久授权。</summary>
            public DateTime? ExpiresAtUtc;
        }

        /// <summary>
        /// 纯验证入口（不依赖任何外部状态）。
        /// outerBytes：许可证文件的全部 UTF-8 字节；publicKeyXml：公钥 XML；
        /// expectedDeviceOrNull：本机设备摘要（null 表示不做设备绑定校验）；
        /// checkExpiryAgainst：用于过期判定的 UTC 时间戳（null 表示不做过期判定）。
        /// 校验失败抛 JsonException（调用方应一律视为拒绝）。
        /// </summary>
        public static VerifiedLicense Verify(byte[] outerBytes, string publicKeyXml,
                                             string expectedDeviceOrNull, DateTime? checkExpiryAgainst)
        {
            // 前置：尺寸检查。
            if (outerBytes == null || outerBytes.Length == 0)
                throw new JsonException("许可证文件为空");
            // The same limit is applied a second time to the decoded payload, after the signature
            // check.
            if (outerBytes.Length > Protocol.MaxFileBytes)
                throw new JsonException("许可证文件超过大小上限");

            // ---------- 第一步：外层 JSON 严格解析 ----------
            var outerText = Encoding.UTF8.GetString(outerBytes);
            var outer = JsonMini.ParseObject(outerText);
            // The count check together with both ContainsKey checks means exactly these two keys;
            // any extra key is rejected even if the signature would be valid.
            if (outer.Count != 2
                || !outer.ContainsKey("payload")
                || !outer.ContainsKey("signature"))
            {
                throw new JsonException("许可证外层必须且只能有 payload/signature 两个字段");
            }
            var payloadB64 = JsonMini.RequireString(outer, "payload", "许可证");
            var signatureB64 = JsonMini.RequireString(outer, "signature", "许可证");

            // payload / signature 的 Base64 解码（解码后的 payload 字节作为验签对象）。
            byte[] payloadBytes;
            // The decoded payload bytes, not the Base64 text, are what the signature is checked
            // against, so the signer must sign exactly these bytes.
            try { payloadBytes = Convert.FromBase64String(payloadB64); }
            catch (FormatException) { throw new JsonException("许可证 payload 不是合法 Base64"); }
            byte[] signatureBytes;
            try { signatureBytes = Convert.FromBase64String(signatureB64); }
            catch (FormatException) { throw new JsonException("许可证 signature 不是合法 Base64"); }

            // ---------- 第二步：RSA / SHA256(PKCS#1 v1.5) 验签，覆盖原始 payload 字节 ----------
            bool sigOk;
            // PersistKeyInCsp is turned off so the imported public key is not kept in the
            // provider's key container; the provider is disposed after this single check.
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.PersistKeyInCsp = false;
                rsa.FromXmlString(publicKeyXml);
                // VerifyData hashes payloadBytes itself; the OID returned by MapNameToOID selects
                // SHA-256 as that hash.
                sigOk = rsa.VerifyData(payloadBytes,
                                       CryptoConfig.MapNameToOID("SHA256"),
                                       signatureBytes);
            }
            // Inner fields are read only after this point, so nothing from an unsigned or altered
            // payload is ever parsed.
            if (!sigOk) throw new JsonException("许可证签名验证失败（文件被篡改或密钥不匹配）");

            // ---------- 第三步：内层 JSON 严格解析 + 字段校验 ----------
            if (payloadBytes.Length > Protocol.MaxFileBytes)
                throw new JsonException("许可证内层超过大小上限");
            var innerText = Encoding.UTF8.GetString(payloadBytes);
            var inner = JsonMini.ParseObject(innerText);
            var requiredInner = new[] { "schema", "product", "licenseId", "device",
                                        "customer", "issuedAt", "expiresAt" };
            // A count of seven plus every listed key being present means no extra or missing
            // field; expiresAt must be present even when its value is null.
            if (inner.Count != requiredInner.Length)
                throw new JsonException("许可证内层字段数量错误");
            foreach (var k in requiredInner)
                if (!inner.ContainsKey(k)) throw new JsonException("许可证内层缺少字段: " + k);

            var schema = JsonMini.RequireInteger(inner, "schema", "许可证");
            if (schema != Protocol.Schema)
                throw new JsonException("许可证 schema 非法");
            var product = JsonMini.RequireString(inner, "product", "许可证");
            if (product != Protocol.Product)
                throw new JsonException("许可证产品错误");

            var licenseId = JsonMini.RequireString(inner, "licenseId", "许可证");
            if (!Protocol.IsHex32(licenseId)) throw new JsonException("许可证 licenseId 非法");
            var device = JsonMini.RequireString(inner, "device", "许可证");
            if (!Protocol.IsHex64(device)) throw new JsonException("许可证 device 非法");
            var customer = JsonMini.RequireString(inner, "customer", "许可证");
            // Length counts UTF-16 code units: 200 passes, 201 fails, and an empty string fails.
            if (customer.Length < 1 || customer.Length > Protocol.CustomerMaxLength)
                throw new JsonException("许可证 customer 长度非法");

            // 严格 UTC 格式（7 位小数 + Z）。
            var issuedAt = Protocol.ParseUtcStrict(
                JsonMini.RequireString(inner, "issuedAt", "许可证"), "许可证 issuedAt");
            DateTime? expiresAt = null;
            // The key is already known to exist, so the indexer cannot miss; a null value leaves
            // expiresAt null, which the result treats as a permanent license.
            object rawExp = inner["expiresAt"];
            if (rawExp != null)
            {
                // Any non-null value that is not a string is rejected rather than converted.
                var s = rawExp as string;
                if (s == null) throw new JsonException("许可证 expiresAt 必须为 null 或 UTC ISO8601 字符串");
                expiresAt = Protocol.ParseUtcStrict(s, "许可证 expiresAt");
            }

            // ---------- 设备绑定 + 过期判定 ----------
            if (expectedDeviceOrNull != null && device != expectedDeviceOrNull)
                throw new JsonException("许可证与本机设备摘要不匹配");
            // Expiry is inclusive: with expiresAt at 06:00:00.0000000 and a check time of exactly
            // 06:00:00.0000000 the license is already expired; a null check time or null expiresAt
            // skips this test.
            if (checkExpiryAgainst.HasValue && expiresAt.HasValue
                && checkExpiryAgainst.Value >= expiresAt.Value)
            {
                throw new JsonException("许可证已过期");
            }

            // Reached only when every check has passed, so a returned object never carries
            // unchecked values.
            return new VerifiedLicense
            {
                LicenseId = licenseId,
                Device = device,
                Customer = customer,
                IssuedAtUtc = issuedAt,
                ExpiresAtUtc = expiresAt
            };
        }
    }
}
