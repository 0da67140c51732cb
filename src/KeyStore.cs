using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TongueFaceLearn.LicenseIssuer
{
    public enum KeyKind { None, Test, Production }

    /// <summary>当前密钥概况（Kind 为 None 时其余字段为空）。</summary>
    public sealed class KeyStatus
    {
        public KeyKind Kind;
        public int KeySizeBits;
        public string ImportedAtUtc;
        public string PublicKeySha256;
    }

    /// <summary>
    /// 签发密钥存储：私钥 XML 连同类型与导入时间写成一个 JSON 对象，
    /// 用 DPAPI（当前用户）加密后原子保存在 AppDataDir 下。
    /// 同一时间只保存一把密钥，导入或生成即覆盖。
    /// </summary>
    public static class KeyStore
    {
        /// <summary>每次调用都重新取 ApplicationData，数据目录随当前用户设置而定。</summary>
        public static string AppDataDir
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                    "TongueFaceLearn", "LicenseIssuer");
            }
        }

        private static string KeyPath { get { return Path.Combine(AppDataDir, "signing-key.dat"); } }

        private static string ExpectedPublicKeyPath
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "license-public.xml"); }
        }

        public static bool HasExpectedPublicKeyFile { get { return File.Exists(ExpectedPublicKeyPath); } }

        public static KeyStatus GetStatus()
        {
            string kind, importedAt;
            using (var rsa = ReadStored(out kind, out importedAt))
            {
                if (rsa == null) return new KeyStatus { Kind = KeyKind.None };
                return new KeyStatus
                {
                    Kind = kind == "test" ? KeyKind.Test : KeyKind.Production,
                    KeySizeBits = rsa.KeySize,
                    ImportedAtUtc = importedAt,
                    PublicKeySha256 = Sha256Hex(Encoding.UTF8.GetBytes(rsa.ToXmlString(false)))
                };
            }
        }

        /// <summary>导入正式私钥；EXE 旁有 license-public.xml 时必须与之一致，否则拒绝且原密钥不变。</summary>
        public static void ImportProductionKey(string path)
        {
            using (var rsa = NewRsa())
            {
                try { rsa.FromXmlString(File.ReadAllText(path)); }
                catch (Exception ex) { throw new InvalidOperationException("无法读取 RSA 密钥 XML: " + ex.Message); }
                if (rsa.PublicOnly)
                    throw new InvalidOperationException("该文件只含公钥，不含私钥，不能用于签发");
                string error;
                if (HasExpectedPublicKeyFile && !MatchesExpected(rsa, out error))
                    throw new InvalidOperationException(error);
                Save("production", rsa);
            }
        }

        public static void GenerateTestKey()
        {
            using (var rsa = new RSACryptoServiceProvider(Protocol.RsaKeyBits) { PersistKeyInCsp = false })
                Save("test", rsa);
        }

        public static void ExportPublicKey(string path)
        {
            using (var rsa = LoadKey())
            {
                if (rsa == null) throw new InvalidOperationException("尚未导入签发密钥，无公钥可导出");
                File.WriteAllText(path, rsa.ToXmlString(false));
            }
        }

        public static bool CurrentKeyMatchesExpected(out string error)
        {
            using (var rsa = LoadKey())
            {
                if (rsa == null) { error = "尚未导入签发密钥"; return false; }
                return MatchesExpected(rsa, out error);
            }
        }

        /// <summary>已保存的私钥（调用方负责释放）；未保存时为 null。</summary>
        public static RSACryptoServiceProvider LoadKey()
        {
            string kind, importedAt;
            return ReadStored(out kind, out importedAt);
        }

        public static string Sha256Hex(byte[] data)
        {
            using (var sha = SHA256.Create())
            {
                var sb = new StringBuilder(64);
                foreach (var b in sha.ComputeHash(data)) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        private static RSACryptoServiceProvider NewRsa()
        {
            return new RSACryptoServiceProvider { PersistKeyInCsp = false };
        }

        private static bool MatchesExpected(RSACryptoServiceProvider rsa, out string error)
        {
            RSAParameters expected;
            try
            {
                using (var pub = NewRsa())
                {
                    pub.FromXmlString(File.ReadAllText(ExpectedPublicKeyPath));
                    expected = pub.ExportParameters(false);
                }
            }
            catch (Exception ex)
            {
                error = "无法读取 license-public.xml: " + ex.Message;
                return false;
            }
            var actual = rsa.ExportParameters(false);
            if (actual.Modulus.SequenceEqual(expected.Modulus) && actual.Exponent.SequenceEqual(expected.Exponent))
            {
                error = null;
                return true;
            }
            error = "密钥与 EXE 旁 license-public.xml 的公钥不一致";
            return false;
        }

        private static void Save(string kind, RSACryptoServiceProvider rsa)
        {
            string json = "{\"kind\":" + JsonMini.Quote(kind)
                + ",\"importedAt\":" + JsonMini.Quote(Protocol.FormatUtc(DateTime.UtcNow))
                + ",\"keyXml\":" + JsonMini.Quote(rsa.ToXmlString(true)) + "}";
            byte[] sealedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser);
            Directory.CreateDirectory(AppDataDir);
            AtomicFile.WriteAllBytesAtomic(KeyPath, sealedBytes);
        }

        /// <summary>
        /// 读取并解密密钥文件；文件不存在，或换了用户而无法解密时，视为未导入（返回 null）。
        /// </summary>
        private static RSACryptoServiceProvider ReadStored(out string kind, out string importedAt)
        {
            kind = importedAt = null;
            if (!File.Exists(KeyPath)) return null;
            byte[] plain;
            try { plain = ProtectedData.Unprotect(File.ReadAllBytes(KeyPath), null, DataProtectionScope.CurrentUser); }
            catch (CryptographicException) { return null; }
            var obj = JsonMini.ParseObject(Encoding.UTF8.GetString(plain));
            kind = JsonMini.RequireString(obj, "kind", "密钥文件");
            importedAt = JsonMini.RequireString(obj, "importedAt", "密钥文件");
            var rsa = NewRsa();
            rsa.FromXmlString(JsonMini.RequireString(obj, "keyXml", "密钥文件"));
            return rsa;
        }
    }
}
