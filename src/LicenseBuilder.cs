using System;
using System.Security.Cryptography;
using System.Text;

namespace TongueFaceLearn.LicenseIssuer
{
    /// <summary>签发结果：OuterBytes 即许可证文件全部字节。</summary>
    public sealed class IssuedLicense
    {
        public string LicenseId;
        public byte[] OuterBytes;
        public DateTime IssuedAtUtc;
        /// <summary>null 表示永久授权。</summary>
        public DateTime? ExpiresAtUtc;
    }

    /// <summary>
    /// 许可证签发（ClientSideVerifier 的对端）：
    /// 内层 payload = 恰好七个字段的 UTF-8 JSON；RSA/SHA-256(PKCS#1 v1.5) 签名覆盖这些原始字节；
    /// 外层 = { payload: Base64, signature: Base64 }。
    /// </summary>
    public static class LicenseBuilder
    {
        /// <summary>所选本地日期的 23:59:59（本地时间）换算为 UTC。</summary>
        public static DateTime LocalDateToExpiryUtc(DateTime localDate)
        {
            var endOfDay = DateTime.SpecifyKind(localDate.Date.Add(new TimeSpan(23, 59, 59)), DateTimeKind.Local);
            return endOfDay.ToUniversalTime();
        }

        public static IssuedLicense Issue(RSACryptoServiceProvider key, LicenseRequest request, string customer,
                                          DateTime? expiresAtUtc, DateTime nowUtc)
        {
            string licenseId = Protocol.NewId32();
            string payload = "{\"schema\":" + Protocol.Schema
                + ",\"product\":" + JsonMini.Quote(Protocol.Product)
                + ",\"licenseId\":" + JsonMini.Quote(licenseId)
                + ",\"device\":" + JsonMini.Quote(request.Device)
                + ",\"customer\":" + JsonMini.Quote(customer)
                + ",\"issuedAt\":" + JsonMini.Quote(Protocol.FormatUtc(nowUtc))
                + ",\"expiresAt\":" + JsonMini.Quote(expiresAtUtc.HasValue ? Protocol.FormatUtc(expiresAtUtc.Value) : null)
                + "}";
            byte[] payloadBytes = new UTF8Encoding(false).GetBytes(payload);
            byte[] signature = key.SignData(payloadBytes, CryptoConfig.MapNameToOID("SHA256"));
            string outer = "{\"payload\":" + JsonMini.Quote(Convert.ToBase64String(payloadBytes))
                + ",\"signature\":" + JsonMini.Quote(Convert.ToBase64String(signature)) + "}";
            return new IssuedLicense
            {
                LicenseId = licenseId,
                OuterBytes = new UTF8Encoding(false).GetBytes(outer),
                IssuedAtUtc = nowUtc.ToUniversalTime(),
                ExpiresAtUtc = expiresAtUtc
            };
        }
    }
}
