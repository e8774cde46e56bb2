using ServiceHoaDonDauVao.Models;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ServiceHoaDonDauVao.Tests
{
    /// <summary>
    /// The built program as it is started: one console pass, the service under mono-service and the
    /// installer under installutil.
    /// </summary>
    public class ProgramTests
    {
        private readonly string _root = TestEnv.TempDir();

        private string Install(InvoiceApi api, string isDebug)
        {
            return TestEnv.InstallProgram(Path.Combine(_root, "bin"), new Dictionary<string, string>
            {
                { "is_debug", isDebug }, { "url_api_hoadondauvao", api.Url }, { "key_id", "k1" }
            });
        }

        private InvoiceApi FolderOnlyApi()
        {
            return new InvoiceApi("k1", new ConfigHoaDonDauVaoModel { id = 1, key_id = "k1", path_root = _root });
        }

        [Fact]
        public void ConsolePass_ImportsSourceFolderXmlIntoDatedArchive()
        {
            using (InvoiceApi api = FolderOnlyApi())
            {
                string bySender = TestEnv.WriteFile(Path.Combine(_root, "source", "seller@a.test", "a.xml"), TestEnv.Invoice(shdon: "1"));
                string direct = TestEnv.WriteFile(Path.Combine(_root, "source", "b.xml"), TestEnv.Invoice(shdon: "2"));

                var result = TestEnv.Run("mono", $"\"{Install(api, "1")}\"");

                Assert.True(result.Item1 == 0, result.Item2);
                Assert.False(File.Exists(bySender) || File.Exists(direct), result.Item2);
                Assert.Equal(2, TestEnv.Archived(Path.Combine(_root, "imported")).Length);
                Assert.Equal(new[] { "folder", "seller@a.test" }, api.Uploads().OrderBy(u => u));
            }
        }

        [Fact]
        public void Service_RunsFirstPassAboutASecondAfterStart()
        {
            using (InvoiceApi api = FolderOnlyApi())
            {
                TestEnv.WriteFile(Path.Combine(_root, "source", "a.xml"), TestEnv.Invoice());
                string exe = Install(api, "0");
                string lockFile = Path.Combine(_root, "service.lock");

                var start = TestEnv.Run("mono-service", $"-l:\"{lockFile}\" -d:\"{_root}\" \"{exe}\"");
                try
                {
                    Assert.Equal(0, start.Item1);
                    Assert.True(TestEnv.WaitFor(() => TestEnv.Archived(Path.Combine(_root, "imported")).Length == 1, 30));
                    Assert.Single(api.Uploads());
                }
                finally
                {
                    if (TestEnv.WaitFor(() => File.Exists(lockFile) && File.ReadAllText(lockFile).Trim() != "", 10))
                        TestEnv.Run("kill", File.ReadAllText(lockFile).Trim());
                }
                Assert.True(TestEnv.WaitFor(() => !File.Exists(lockFile), 10), "the service did not stop");
            }
        }

        [Fact]
        public void Installer_InstallsAndCommits()
        {
            using (InvoiceApi api = FolderOnlyApi())
            {
                // Mono's installutil takes an argument that starts with '/' for an option, so the exe
                // is named from its own folder.
                string exe = Install(api, "0");
                var result = TestEnv.Run("mono", "/usr/lib/mono/4.5/installutil.exe ServiceHoaDonDauVao.exe", Path.GetDirectoryName(exe));

                Assert.True(result.Item1 == 0, result.Item2);
                Assert.Contains("OnAfterInstall", result.Item2);
                Assert.Contains("OnCommitted", result.Item2);
            }
        }
    }
}
