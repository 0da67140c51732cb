using System;
using System.IO;
using Xunit;

namespace TongueFaceLearn.LicenseIssuer.Tests
{
    public class RequestTests : TestEnv
    {
        [Fact]
        public void ImportRequest_ReadsIdDeviceAndUtcTime()
        {
            var req = LicenseRequest.LoadFromFile(WriteRequest("0123456789abcdef0123456789abcdef", DeviceA));

            Assert.Equal("0123456789abcdef0123456789abcdef", req.RequestId);
            Assert.Equal(DeviceA, req.Device);
            Assert.Equal("aaaaaaaaaaaaaaaa…bbbbbbbb", req.DeviceShort);
            Assert.Equal(DateTimeKind.Utc, req.CreatedAt.Kind);
            Assert.Equal("2026-12-01T08:30:00.0000000Z", Protocol.FormatUtc(req.CreatedAt));
        }

        [Fact]
        public void ImportRequest_RefusesBadFiles()
        {
            const string id = "0123456789abcdef0123456789abcdef";
            var emptyId = Assert.Throws<JsonException>(() => LicenseRequest.LoadFromFile(WriteRequest("", DeviceA)));
            Assert.Contains("requestId", emptyId.Message);
            Assert.Throws<JsonException>(() => LicenseRequest.LoadFromFile(WriteRequest(id, DeviceA.ToUpperInvariant())));
            Assert.Throws<JsonException>(() => LicenseRequest.LoadFromFile(WriteRequest(id, DeviceA, ", \"x\": 1")));
            Assert.Throws<JsonException>(() => LicenseRequest.LoadFromFile(Path.Combine(Dir, "missing.tflrequest")));
        }

        [Fact]
        public void JsonMini_RefusesMalformedTextAndWrongTypes()
        {
            foreach (var bad in new[] { "", "{", "[]", "{\"a\":1} x", "{\"a\":1,\"a\":2}", "{\"a\":\"x}",
                                        "{\"a\":{}}", "{\"a\":01}", "{\"a\":tru}", "{\"a\":\"\\q\"}", "{\"a\":1,}" })
                Assert.Throws<JsonException>(() => JsonMini.ParseObject(bad));

            var obj = JsonMini.ParseObject(" {\"s\":\"\\u4e2d\\\"\\n\",\"i\":-12,\"f\":1.5,\"q\":\"1\",\"n\":null,\"b\":true} ");
            Assert.Equal("中\"\n", JsonMini.RequireString(obj, "s", "申请文件"));
            Assert.Equal(-12L, JsonMini.RequireInteger(obj, "i", "申请文件"));
            var missing = Assert.Throws<JsonException>(() => JsonMini.RequireString(obj, "k", "申请文件"));
            Assert.Contains("申请文件", missing.Message);
            Assert.Contains("k", missing.Message);
            Assert.Throws<JsonException>(() => JsonMini.RequireString(obj, "n", "x"));
            Assert.Throws<JsonException>(() => JsonMini.RequireString(obj, "i", "x"));
            Assert.Throws<JsonException>(() => JsonMini.RequireInteger(obj, "q", "x"));
            Assert.Throws<JsonException>(() => JsonMini.RequireInteger(obj, "f", "x"));
            Assert.Throws<JsonException>(() => JsonMini.RequireInteger(obj, "b", "x"));
        }
    }
}
