using System.IO;
using Xunit;

namespace TongueFaceLearn.LicenseIssuer.Tests
{
    public class LedgerTests : TestEnv
    {
        [Fact]
        public void Append_KeepsEntriesInOrderWithNullFields()
        {
            var path = Path.Combine(Dir, "sub", "ledger.jsonl");
            var first = new LedgerEntry
            {
                Customer = "甲医院", Device = DeviceA, LicenseId = "0123456789abcdef0123456789abcdef",
                RequestId = "fedcba9876543210fedcba9876543210", IssuedAt = "2026-12-01T08:30:00.0000000Z",
                ExpiresAt = "2027-01-01T15:59:59.0000000Z", Note = "前台电脑\n第二行", LicenseSha256 = new string('c', 64),
                FileName = "license-fedcba98.license", KeyKind = "production",
            };
            new Ledger(path).Append(first);
            new Ledger(path).Append(new LedgerEntry { Customer = "乙", Device = DeviceB, KeyKind = "test" });

            var all = new Ledger(path).LoadAll();

            Assert.Equal(2, all.Count);
            Assert.Equal(first.Customer, all[0].Customer);
            Assert.Equal(first.Device, all[0].Device);
            Assert.Equal(first.LicenseId, all[0].LicenseId);
            Assert.Equal(first.RequestId, all[0].RequestId);
            Assert.Equal(first.IssuedAt, all[0].IssuedAt);
            Assert.Equal(first.ExpiresAt, all[0].ExpiresAt);
            Assert.Equal(first.Note, all[0].Note);
            Assert.Equal(first.LicenseSha256, all[0].LicenseSha256);
            Assert.Equal(first.FileName, all[0].FileName);
            Assert.Equal(first.KeyKind, all[0].KeyKind);
            Assert.Equal("乙", all[1].Customer);
            Assert.Null(all[1].ExpiresAt);
            Assert.Null(all[1].Note);
            Assert.Empty(new Ledger(Path.Combine(Dir, "none.jsonl")).LoadAll());
        }
    }
}
