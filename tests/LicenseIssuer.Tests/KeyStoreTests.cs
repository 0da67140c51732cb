using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace TongueFaceLearn.LicenseIssuer.Tests
{
    public class KeyStoreTests : TestEnv
    {
        private static readonly string ExpectedFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "license-public.xml");

        /// <summary>写一把新的私钥 XML 文件（1024 位，只为测试快）。</summary>
        private string WritePrivateKey(out string publicXml)
        {
            using (var rsa = new RSACryptoServiceProvider(1024) { PersistKeyInCsp = false })
            {
                string path = Path.Combine(Dir, Guid.NewGuid().ToString("N") + ".xml");
                File.WriteAllText(path, rsa.ToXmlString(true));
                publicXml = rsa.ToXmlString(false);
                return path;
            }
        }

        [Fact]
        public void GenerateTestKey_IsReadBackByStatusAndLoadKey()
        {
            Assert.Equal(KeyKind.None, KeyStore.GetStatus().Kind);
            Assert.Null(KeyStore.LoadKey());

            KeyStore.GenerateTestKey();

            var st = KeyStore.GetStatus();
            Assert.Equal(KeyKind.Test, st.Kind);
            Assert.Equal(Protocol.RsaKeyBits, st.KeySizeBits);
            Protocol.ParseUtcStrict(st.ImportedAtUtc, "导入时间");
            using (var key = KeyStore.LoadKey())
            {
                Assert.False(key.PublicOnly);
                Assert.Equal(KeyStore.Sha256Hex(Encoding.UTF8.GetBytes(key.ToXmlString(false))), st.PublicKeySha256);
            }
            Assert.True(File.Exists(Path.Combine(Dir, "config", "TongueFaceLearn", "LicenseIssuer", "signing-key.dat")));
        }

        [Fact]
        public void ImportProductionKey_IsCheckedAgainstLicensePublicXml()
        {
            string goodPublic, otherPublic;
            string good = WritePrivateKey(out goodPublic);
            string other = WritePrivateKey(out otherPublic);
            var publicOnly = Path.Combine(Dir, "public.xml");
            File.WriteAllText(publicOnly, otherPublic);
            File.WriteAllText(ExpectedFile, goodPublic);
            try
            {
                KeyStore.ImportProductionKey(good);
                var st = KeyStore.GetStatus();
                Assert.Equal(KeyKind.Production, st.Kind);
                string error;
                Assert.True(KeyStore.CurrentKeyMatchesExpected(out error));

                Assert.Throws<InvalidOperationException>(() => KeyStore.ImportProductionKey(other));
                Assert.Throws<InvalidOperationException>(() => KeyStore.ImportProductionKey(publicOnly));
                Assert.Equal(st.PublicKeySha256, KeyStore.GetStatus().PublicKeySha256);

                File.WriteAllText(ExpectedFile, otherPublic);
                Assert.False(KeyStore.CurrentKeyMatchesExpected(out error));
                Assert.NotNull(error);
            }
            finally { File.Delete(ExpectedFile); }
        }

        [Fact]
        public void ExportPublicKey_WritesTheStoredPublicKey()
        {
            var target = Path.Combine(Dir, "exported.xml");
            Assert.Throws<InvalidOperationException>(() => KeyStore.ExportPublicKey(target));

            string publicXml;
            KeyStore.ImportProductionKey(WritePrivateKey(out publicXml));
            KeyStore.ExportPublicKey(target);

            Assert.Equal(publicXml, File.ReadAllText(target));
        }
    }
}
