using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace TongueFaceLearn.LicenseIssuer.Tests
{
    public class IssueTests : TestEnv
    {
        [Fact]
        public void Issue_WritesLicenseThatVerifiesForTheDevice()
        {
            var request = LicenseRequest.LoadFromFile(WriteRequest("0123456789abcdef0123456789abcdef", DeviceA));
            KeyStore.GenerateTestKey();
            var now = DateTime.UtcNow;
            var expires = LicenseBuilder.LocalDateToExpiryUtc(DateTime.Today.AddMonths(1));
            var path = Path.Combine(Dir, "license-01234567.license");
            const string customer = "某某医院 \"甲\" \\ 分院";

            IssuedLicense license, perpetual;
            using (var key = KeyStore.LoadKey())
            {
                license = LicenseBuilder.Issue(key, request, customer, expires, now);
                perpetual = LicenseBuilder.Issue(key, request, customer, null, now);
            }
            AtomicFile.WriteAllBytesAtomic(path, license.OuterBytes);
            string publicXml;
            using (var key = KeyStore.LoadKey()) publicXml = key.ToXmlString(false);

            var v = ClientSideVerifier.Verify(File.ReadAllBytes(path), publicXml, DeviceA, now);
            Assert.Equal(customer, v.Customer);
            Assert.Equal(DeviceA, v.Device);
            Assert.Equal(license.LicenseId, v.LicenseId);
            Assert.Equal(expires, v.ExpiresAtUtc);
            Assert.Equal(Protocol.FormatUtc(now), Protocol.FormatUtc(v.IssuedAtUtc));

            // 覆盖已有文件同样原子替换，目录里不留临时文件。
            AtomicFile.WriteAllBytesAtomic(path, perpetual.OuterBytes);
            Assert.Null(ClientSideVerifier.Verify(File.ReadAllBytes(path), publicXml, DeviceA, now).ExpiresAtUtc);
            Assert.Single(Directory.GetFiles(Dir, "*.license*"));
        }

        [Fact]
        public void Verify_RefusesChangedForeignAndExpiredLicenses()
        {
            var request = LicenseRequest.LoadFromFile(WriteRequest("0123456789abcdef0123456789abcdef", DeviceA));
            var expires = new DateTime(2027, 1, 1, 6, 0, 0, DateTimeKind.Utc);
            using (var key = new RSACryptoServiceProvider(1024) { PersistKeyInCsp = false })
            {
                var bytes = LicenseBuilder.Issue(key, request, "客户", expires, DateTime.UtcNow).OuterBytes;
                string pub = key.ToXmlString(false);
                var outer = JsonMini.ParseObject(Encoding.UTF8.GetString(bytes));
                var payload = Convert.FromBase64String((string)outer["payload"]);
                string signature = (string)outer["signature"];

                payload[payload.Length - 2] ^= 1;
                var changed = Encoding.UTF8.GetBytes("{\"payload\":\"" + Convert.ToBase64String(payload)
                                                     + "\",\"signature\":\"" + signature + "\"}");
                var extra = Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(bytes).TrimEnd('}') + ",\"x\":1}");

                Assert.NotNull(ClientSideVerifier.Verify(bytes, pub, DeviceA, expires.AddTicks(-1)));
                Assert.Throws<JsonException>(() => ClientSideVerifier.Verify(changed, pub, DeviceA, null));
                Assert.Throws<JsonException>(() => ClientSideVerifier.Verify(bytes, pub, DeviceB, null));
                Assert.Throws<JsonException>(() => ClientSideVerifier.Verify(bytes, pub, DeviceA, expires));
                Assert.Throws<JsonException>(() => ClientSideVerifier.Verify(extra, pub, DeviceA, null));
            }
        }

        [Fact]
        public void LocalDateToExpiryUtc_IsEndOfTheLocalDay()
        {
            var utc = LicenseBuilder.LocalDateToExpiryUtc(new DateTime(2027, 3, 15, 10, 20, 0));
            Assert.Equal(DateTimeKind.Utc, utc.Kind);
            Assert.Equal(new DateTime(2027, 3, 15, 23, 59, 59), DateTime.SpecifyKind(utc.ToLocalTime(), DateTimeKind.Unspecified));
        }
    }
}
