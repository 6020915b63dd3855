/*
 * Tests VersionManager against the local VersionServer. A newer server version downloads the SWF,
 * backs up the old file and saves the version, while the same version downloads nothing. A failed
 * download or save keeps the current file and version, an unreachable server falls back to the
 * local file, and the test-environment update saves the test SWF. Each test seeds the data folder
 * with a version file and SWF, runs a manager through Run, and checks the files, the saved version
 * and the recorded progress messages.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace SXDWeiDuan.Tests
{
    [Collection("App")]
    public class VersionManagerTests
    {
        private readonly AppEnvironment env;
        private readonly string swfPath;
        /// <summary>
        /// Collects every progress message reported during the test.
        /// </summary>
        private readonly List<string> progress = new List<string>();

        public VersionManagerTests(AppEnvironment env)
        {
            this.env = env;
            swfPath = Path.Combine(env.DataDir, "SWF", "game.swf");
        }

        /// <summary>本地已有某版本和 game.swf（可带上次更新留下的备份）</summary>
        private void GivenLocal(string version, string swf, string? backup = null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(swfPath));
            // The version config is minimal JSON, for example {"Version":"1.0"} for version 1.0.
            File.WriteAllText(Path.Combine(env.DataDir, "version_config.json"), $"{{\"Version\":\"{version}\"}}");
            File.WriteAllText(swfPath, swf);
            // Any backup left by an earlier test is removed, so only the one given here can be
            // present.
            File.Delete(swfPath + ".backup");
            if (backup != null)
            {
                File.WriteAllText(swfPath + ".backup", backup);
            }
        }

        /// <summary>
        /// Builds the version API reply; Answer("2.0") gives {"status":0,"data":"2.0"}.
        /// </summary>
        private static string Answer(string version) => $"{{\"status\":0,\"data\":\"{version}\"}}";

        private bool Run(System.Func<VersionManager, bool> job)
        {
            // OnProgressUpdate is assigned rather than added to, and a job can still attach its
            // own handler with += on top of it.
            var manager = new VersionManager { OnProgressUpdate = progress.Add };
            try
            {
                return job(manager);
            }
            finally
            {
                // Disposed in finally even when job throws.
                manager.Dispose();
            }
        }

        /// <summary>
        /// A separate manager reads the version saved on disk.
        /// </summary>
        private static string LocalVersion() => new VersionManager().GetCurrentVersion();

        [Fact]
        public void NewVersion_IsDownloaded_OldFileBackedUp_VersionSaved()
        {
            GivenLocal("1.0", "OLD");
            // The server answers 2.0 and serves the SWF at the path the download template builds
            // for that version.
            using (new VersionServer(env.Port) { Files = { ["/get_version_data.php"] = Answer("2.0"), ["/load/2.0/game/app/game.swf"] = "NEW" } })
            {
                Assert.True(Run(m => m.CheckVersionAndUpdate()));
            }
            Assert.Equal("NEW", File.ReadAllText(swfPath));
            Assert.Equal("OLD", File.ReadAllText(swfPath + ".backup"));
            Assert.Equal("2.0", LocalVersion());
            Assert.Contains("版本更新完成", progress);
        }

        [Fact]
        public void SameVersion_DownloadsNothing()
        {
            GivenLocal("1.0", "OLD");
            // The reply pads the version with spaces. Matching local 1.0 shows the value is
            // trimmed before it is compared.
            using (var server = new VersionServer(env.Port) { Files = { ["/get_version_data.php"] = Answer(" 1.0 ") } })
            {
                Assert.True(Run(m => m.CheckVersionAndUpdate()));
                // Only the version API was requested, so no download was attempted.
                Assert.Equal(new[] { "/get_version_data.php" }, server.Requests);
            }
            Assert.Equal("OLD", File.ReadAllText(swfPath));
            Assert.Contains("版本已是最新，正在加载游戏...", progress);
        }

        [Fact]
        public void FailedUpdate_KeepsCurrentFileAndVersion_RestoringOnlyThisUpdatesBackup()
        {
            // 下载失败：上次更新留下的旧备份不能覆盖当前文件
            GivenLocal("1.0", "CURRENT", backup: "OLDER");
            // No SWF is served, so the download gets a 404 and the update fails.
            using (new VersionServer(env.Port) { Files = { ["/get_version_data.php"] = Answer("2.0") } })
            {
                Assert.True(Run(m => m.CheckVersionAndUpdate()));
            }
            // The current file stays, and the older backup from a previous update is not restored
            // over it.
            Assert.Equal("CURRENT", File.ReadAllText(swfPath));
            Assert.Equal("1.0", LocalVersion());
            Assert.DoesNotContain("已恢复原文件", progress);

            // 保存失败（文件被占用）：从本次所做的备份恢复
            FileStream? busy = null;
            using (new VersionServer(env.Port) { Files = { ["/get_version_data.php"] = Answer("2.0"), ["/load/2.0/game/app/game.swf"] = "NEW" } })
            {
                Assert.True(Run(m =>
                {
                    m.OnProgressUpdate += message =>
                    {
                        // When saving starts, a handle that shares only reading blocks writes to
                        // the file, so the save fails. The handle is released when recovery starts
                        // so the restore can write.
                        if (message == "下载完成，正在保存文件...") busy = new FileStream(swfPath, FileMode.Open, FileAccess.Read, FileShare.Read);
                        if (message == "更新失败，正在恢复...") busy!.Dispose();
                    };
                    return m.CheckVersionAndUpdate();
                }));
            }
            Assert.Equal("CURRENT", File.ReadAllText(swfPath));
            // Recovery restores from the backup made in this run, which holds the content the file
            // had when the update began.
            Assert.Equal("CURRENT", File.ReadAllText(swfPath + ".backup"));
            Assert.Equal("1.0", LocalVersion());
            Assert.Contains("已恢复原文件", progress);
        }

        [Fact]
        public void UnreachableServer_GoesOnWithLocalFile()
        {
            GivenLocal("1.0", "OLD");
            // No server is running, so the version request fails and both the local file and the
            // version are kept.
            Assert.True(Run(m => m.CheckVersionAndUpdate()));
            Assert.Equal("OLD", File.ReadAllText(swfPath));
            Assert.Equal("1.0", LocalVersion());
            Assert.Contains("网络访问失败，使用本地文件", progress);
        }

        [Fact]
        public void TestEnvironmentUpdate_SavesTestSwf_AndDebugVersion()
        {
            GivenLocal("1.0", "OLD");
            // Serves the test SWF at the path set in SXD_TEST_SWF_URL.
            using (new VersionServer(env.Port) { Files = { ["/trunk/client/app/game.swf"] = "TEST" } })
            {
                Assert.True(Run(m => m.ForceUpdateFromTestEnvironment()));
            }
            Assert.Equal("TEST", File.ReadAllText(swfPath));
            // A test-environment update records a fixed debug version instead of a server version.
            Assert.Equal("debug-test", LocalVersion());
        }
    }
}
