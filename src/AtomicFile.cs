using System;
using System.IO;

namespace TongueFaceLearn.LicenseIssuer
{
    /// <summary>原子写文件：先写同目录临时文件并落盘，再整体替换目标；失败时不留半截文件。</summary>
    public static class AtomicFile
    {
        public static void WriteAllBytesAtomic(string path, byte[] bytes)
        {
            string full = Path.GetFullPath(path);
            string tmp = full + "." + Protocol.NewId32() + ".tmp";
            try
            {
                using (var fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write))
                {
                    fs.Write(bytes, 0, bytes.Length);
                    fs.Flush(true);
                }
                if (File.Exists(full)) File.Replace(tmp, full, null);
                else File.Move(tmp, full);
            }
            catch
            {
                try { File.Delete(tmp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                throw;
            }
        }
    }
}
