/*
 * Gives each test its own temporary directory and points XDG_CONFIG_HOME at a config folder inside
 * it, so configuration read or written during tests stays there. Dispose restores the earlier
 * value and deletes the directory.
 */
using System;
using System.IO;
using Xunit;

// 测试共用进程级环境变量 XDG_CONFIG_HOME，不能并行。
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TongueFaceLearn.LicenseIssuer.Tests
{
    /// <summary>每个测试一个临时数据目录（XDG_CONFIG_HOME），从不触及真实密钥与台账。</summary>
    public abstract class TestEnv : IDisposable
    {
        protected const string DeviceA = "aaaaaaaaaaaaaaaa0000000000000000000000000000000000000000bbbbbbbb";
        protected const string DeviceB = "1111111111111111111111111111111111111111111111111111111111111111";
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "tfl-test-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Read before the constructor body changes the variable; a null here makes Dispose unset
        /// it again.
        /// </summary>
        private readonly string _oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        protected TestEnv()
        {
            Directory.CreateDirectory(Dir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Dir, "config"));
        }

        /// <summary>写一个申请文件，返回其路径。</summary>
        protected string WriteRequest(string requestId, string device, string extra = "")
        {
            string path = Path.Combine(Dir, Guid.NewGuid().ToString("N") + Protocol.RequestExtension);
            // Arguments are inserted verbatim, so extra must begin with a comma to add fields
            // before the closing brace.
            File.WriteAllText(path, "{ \"schema\": 1, \"product\": \"tonguefacelearn-desktop\",\n"
                + " \"requestId\": \"" + requestId + "\", \"device\": \"" + device + "\",\n"
                + " \"createdAt\": \"2026-12-01T08:30:00.0000000Z\"" + extra + " }");
            return path;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfig);
            // Recursive delete also removes the config folder and any request files.
            Directory.Delete(Dir, true);
        }
    }
}
