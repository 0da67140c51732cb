using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TongueFaceLearn.LicenseIssuer
{
    /// <summary>一次签发的台账记录。ExpiresAt 为 null 表示永久；Note 可为 null。</summary>
    public sealed class LedgerEntry
    {
        public string Customer;
        public string Device;
        public string LicenseId;
        public string RequestId;
        public string IssuedAt;
        public string ExpiresAt;
        public string Note;
        public string LicenseSha256;
        public string FileName;
        /// <summary>"test" 或 "production"。</summary>
        public string KeyKind;
    }

    /// <summary>签发台账：每行一个 JSON 对象，只追加，按追加顺序读回。</summary>
    public sealed class Ledger
    {
        private readonly string _path;

        public Ledger(string path) { _path = path; }

        public static string DefaultPath { get { return Path.Combine(KeyStore.AppDataDir, "ledger.jsonl"); } }

        public void Append(LedgerEntry e)
        {
            string line = "{\"customer\":" + JsonMini.Quote(e.Customer)
                + ",\"device\":" + JsonMini.Quote(e.Device)
                + ",\"licenseId\":" + JsonMini.Quote(e.LicenseId)
                + ",\"requestId\":" + JsonMini.Quote(e.RequestId)
                + ",\"issuedAt\":" + JsonMini.Quote(e.IssuedAt)
                + ",\"expiresAt\":" + JsonMini.Quote(e.ExpiresAt)
                + ",\"note\":" + JsonMini.Quote(e.Note)
                + ",\"licenseSha256\":" + JsonMini.Quote(e.LicenseSha256)
                + ",\"fileName\":" + JsonMini.Quote(e.FileName)
                + ",\"keyKind\":" + JsonMini.Quote(e.KeyKind) + "}\n";
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
            File.AppendAllText(_path, line, new UTF8Encoding(false));
        }

        public List<LedgerEntry> LoadAll()
        {
            var all = new List<LedgerEntry>();
            if (!File.Exists(_path)) return all;
            foreach (var line in File.ReadAllLines(_path, Encoding.UTF8))
            {
                if (line.Trim().Length == 0) continue;
                var o = JsonMini.ParseObject(line);
                all.Add(new LedgerEntry
                {
                    Customer = Field(o, "customer"),
                    Device = Field(o, "device"),
                    LicenseId = Field(o, "licenseId"),
                    RequestId = Field(o, "requestId"),
                    IssuedAt = Field(o, "issuedAt"),
                    ExpiresAt = Field(o, "expiresAt"),
                    Note = Field(o, "note"),
                    LicenseSha256 = Field(o, "licenseSha256"),
                    FileName = Field(o, "fileName"),
                    KeyKind = Field(o, "keyKind"),
                });
            }
            return all;
        }

        /// <summary>缺失或为 null 的字段读作 null。</summary>
        private static string Field(Dictionary<string, object> o, string key)
        {
            object v;
            return o.TryGetValue(key, out v) ? v as string : null;
        }
    }
}
