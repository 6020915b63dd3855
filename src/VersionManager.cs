/*
 * Decides at startup whether the local game SWF is current and replaces it when it isn't.
 * CheckVersionAndUpdate asks the version API for a version string and compares it, after trimming,
 * with the version the constructor loaded from version_config.json. On a mismatch it downloads the
 * SWF for that version into the ApplicationData SWF folder, backing up the old file first and
 * restoring it if the write fails. A successful download then has SaveLocalVersion write the new
 * version to disk and into currentVersion, the main mutable state besides the lazily created
 * update window. All network calls block the calling thread, and a failed check falls back to the
 * existing local file instead of stopping the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;

namespace SXDWeiDuan
{
    public class VersionManager
    {
        /// <summary>
        /// The same file name is looked up in both the user data folder and the startup folder, but
        /// it is only ever written in the user data folder.
        /// </summary>
        private const string VERSION_CONFIG_FILE = "version_config.json";
        // 服务器地址可由环境变量设置（默认为正式地址）
        private static readonly string TEST_SWF_URL = Environment.GetEnvironmentVariable("SXD_TEST_SWF_URL") ?? "http://cdn-test.example/trunk/client/app/game.swf";
        /// <summary>
        /// Each URL is read from its environment variable once, when the class is first used, so
        /// setting the variable later in the process has no effect.
        /// </summary>
        private static readonly string VERSION_API_URL = Environment.GetEnvironmentVariable("SXD_VERSION_API_URL") ?? "https://version.example/get_version_data.php";
        /// <summary>
        /// {0} is replaced by the remote version string, so version "v123" yields
        /// .../load/v123/game/app/game.swf; a template without {0} downloads the same URL for every
        /// version.
        /// </summary>
        private static readonly string PROD_DOWNLOAD_URL_TEMPLATE = Environment.GetEnvironmentVariable("SXD_DOWNLOAD_URL_TEMPLATE") ?? "https://cdn.example/load/{0}/game/app/game.swf";
        private const string SWF_FILE_PATH = @"SWF/game.swf";

        // 版本配置文件路径管理（用户目录优先，其次程序目录）
        private string GetVersionConfigPath()
        {
            // 1. 优先使用用户数据目录（生产环境）
            string userPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ShenXianDaoWeiDuan", VERSION_CONFIG_FILE);
            
            // SaveLocalVersion writes only to this user path, so once any version has been saved
            // the startup-folder copy is no longer read.
            if (System.IO.File.Exists(userPath))
            {
                return userPath;
            }
            
            // 2. 回退到程序目录（支持开发环境和兼容性）
            return Path.Combine(Application.StartupPath, VERSION_CONFIG_FILE);
        }

        /// <summary>
        /// One client serves every request; it is built in the constructor and released in Dispose.
        /// </summary>
        private readonly HttpClient httpClient;
        private string currentVersion;
        private LoadingForm? loadingForm;
        /// <summary>
        /// Created by the first ShowUpdateForm and reused until disposed, so a later update changes
        /// its message instead of opening a second window.
        /// </summary>
        private UpdateForm? updateForm;

        /// <summary>
        /// Called synchronously on the thread running the check, with one status line per stage; if
        /// left null, nothing is reported.
        /// </summary>
        public Action<string>? OnProgressUpdate { get; set; }

        public VersionManager()
        {
            // 配置 HttpClient 证书验证
            var handler = new HttpClientHandler()
            {
                ServerCertificateCustomValidationCallback = (message, cert, chain, sslPolicyErrors) => sslPolicyErrors == System.Net.Security.SslPolicyErrors.None
            };

            // The handler accepts a server certificate only when the platform reports no policy
            // errors.
            httpClient = new HttpClient(handler);
            // The timeout covers each request including reading its body, so a stalled download
            // surfaces as an exception that the calling methods catch.
            httpClient.Timeout = TimeSpan.FromSeconds(30);
            // Loaded once here; afterwards only SaveLocalVersion changes it, so edits to the
            // config file while the program runs aren't seen.
            currentVersion = LoadLocalVersion();
        }

        /// <summary>
        /// Every path through the production check returns true, including network failure, an
        /// exception and a failed update, so the result only means the caller may go on and load
        /// the local file.
        /// </summary>
        public bool CheckVersionAndUpdate()
        {
            Logger.Info("开始版本检查流程 - RELEASE模式", "VERSION");
            return ExecuteProductionVersionCheck();
        }

        private bool ExecuteDebugVersionCheck()
        {
            try
            {
                Logger.Info("DEBUG模式：开始版本校验", "VERSION");
                OnProgressUpdate?.Invoke("正在检查版本...");

                var remoteVersion = GetRemoteVersionSync();

                if (string.IsNullOrEmpty(remoteVersion))
                {
                    Logger.Warning("DEBUG模式：网络访问失败，直接使用测试地址下载", "VERSION");
                    OnProgressUpdate?.Invoke("网络访问失败，使用测试地址下载...");

                    // DEBUG模式：版本获取失败时也直接使用测试地址
                    return LoadTestEnvironmentSwf();
                }

                // 版本比对分支 - 清理字符串以确保准确比较
                var cleanLocalVersion = currentVersion?.Trim() ?? "";
                var cleanRemoteVersion = remoteVersion?.Trim() ?? "";
                Logger.Info($"DEBUG模式版本比对 - 本地版本: '{cleanLocalVersion}' (长度: {cleanLocalVersion.Length}), 远程版本: '{cleanRemoteVersion}' (长度: {cleanRemoteVersion.Length})", "VERSION");

                if (cleanLocalVersion == cleanRemoteVersion)
                {
                    // 版本一致分支：直接加载本地文件
                    Logger.Info("DEBUG模式：版本一致，直接加载本地文件", "VERSION");
                    OnProgressUpdate?.Invoke("版本已是最新，正在加载游戏...");
                    return true;
                }
                else
                {
                    // 版本不一致分支：调试环境使用测试地址，不进行正式地址下载
                    Logger.Info($"DEBUG模式：版本不一致，使用测试地址更新 (本地: {currentVersion} != 远程: {remoteVersion})", "VERSION");
                    return LoadTestEnvironmentSwf();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("DEBUG模式：版本检查异常", ex, "VERSION");
                return LoadTestEnvironmentSwf();
            }
        }

        /// <summary>
        /// Downloads the test-server SWF with no version comparison and overwrites game.swf without
        /// making a backup.
        /// </summary>
        private bool LoadTestEnvironmentSwf()
        {
            try
            {
                Logger.Info("DEBUG模式：开始下载测试环境SWF文件", "VERSION");
                OnProgressUpdate?.Invoke("正在下载游戏文件...");

                // 下载测试环境SWF文件
                var response = httpClient.GetAsync(TEST_SWF_URL);
                response.Wait(TimeSpan.FromSeconds(60));
                using (var result = response.Result)
                {
                    // A non-success status throws here and lands in the catch, which leaves the
                    // existing file and the stored version untouched.
                    result.EnsureSuccessStatusCode();

                    var bytes = result.Content.ReadAsByteArrayAsync();
                    bytes.Wait(TimeSpan.FromSeconds(30));

                    Logger.Info($"测试环境SWF下载完成，文件大小: {bytes.Result.Length} 字节", "VERSION");
                    OnProgressUpdate?.Invoke("游戏文件下载完成");

                    // 保存到用户数据目录（与AppPaths.swfDir保持一致）
                    var swfDir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "ShenXianDaoWeiDuan", "SWF");
                    Directory.CreateDirectory(swfDir);

                    var swfPath = Path.Combine(swfDir, "game.swf");
                    System.IO.File.WriteAllBytes(swfPath, bytes.Result);

                    // The marker "debug-test" is then saved, so the next production check compares
                    // it with the API's version and, on a mismatch, replaces this test file with
                    // the production one.
                    Logger.Info($"测试环境SWF已保存: {swfPath}", "VERSION");

                    // DEBUG模式：下载成功后保存版本配置文件，确保下次启动时本地版本号正确
                    SaveLocalVersion("debug-test");
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("DEBUG模式：下载测试环境SWF失败", ex, "VERSION");
                return true; // 返回true让游戏继续运行
            }
        }

        /// <summary>
        /// Trace for a first run: no config gives currentVersion "unknown", the API returns
        /// "1.2.3", the strings differ and ExecuteUpdateProcess downloads version 1.2.3.
        /// </summary>
        private bool ExecuteProductionVersionCheck()
        {
            try
            {
                Logger.Info("RELEASE模式：开始版本校验", "VERSION");
                OnProgressUpdate?.Invoke("正在检查版本...");

                var remoteVersion = GetRemoteVersionSync();

                // Null covers a network failure and also an API reply with non-zero status or
                // empty data, so either case keeps the local file.
                if (string.IsNullOrEmpty(remoteVersion))
                {
                    Logger.Warning("RELEASE模式：网络访问失败，直接加载本地文件", "VERSION");
                    OnProgressUpdate?.Invoke("网络访问失败，使用本地文件");
                    return true;
                }

                // 版本比对分支 - 清理字符串以确保准确比较
                var cleanLocalVersion = currentVersion?.Trim() ?? "";
                // Trimming both sides stops a trailing newline or space from forcing a download;
                // local "1.2.3\n" and remote "1.2.3" compare equal.
                var cleanRemoteVersion = remoteVersion?.Trim() ?? "";
                Logger.Info($"版本比对 - 本地版本: '{cleanLocalVersion}' (长度: {cleanLocalVersion.Length}), 远程版本: '{cleanRemoteVersion}' (长度: {cleanRemoteVersion.Length})", "VERSION");

                // String == is ordinal and case-sensitive, so "V1.0" and "v1.0" count as different
                // versions and trigger an update.
                if (cleanLocalVersion == cleanRemoteVersion)
                {
                    // 版本一致分支：直接加载本地文件
                    Logger.Info("版本一致，直接加载本地文件", "VERSION");
                    OnProgressUpdate?.Invoke("版本已是最新，正在加载游戏...");
                    return true;
                }
                else
                {
                    // 版本不一致分支：更新文件分支
                    Logger.Info($"版本不一致，执行更新流程 (本地: {currentVersion} != 远程: {remoteVersion})", "VERSION");
                    return ExecuteUpdateProcess(remoteVersion);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("RELEASE模式：版本检查异常", ex, "VERSION");
                return true; // 错误时也尝试加载本地文件
            }
        }

        /// <summary>
        /// The update window is hidden on both the normal path and the exception path, so it
        /// doesn't stay open while the game starts.
        /// </summary>
        private bool ExecuteUpdateProcess(string remoteVersion)
        {
            try
            {
                Logger.Info("开始执行更新流程", "VERSION");
                
                // 显示更新提示
                OnProgressUpdate?.Invoke("发现新版本，正在更新...");
                // The DoEvents call inside ShowUpdateForm lets the window paint before
                // UpdateSwfFileSync blocks this thread with the download.
                ShowUpdateForm("正在更新游戏文件...");
                
                // 执行更新
                var updateSuccess = UpdateSwfFileSync(remoteVersion);
                
                // 隐藏更新窗体
                HideUpdateForm();
                
                // 检查更新结果
                if (updateSuccess)
                {
                    Logger.Info("更新成功完成", "VERSION");
                    OnProgressUpdate?.Invoke("更新完成，正在启动游戏...");
                    return true;
                }
                else
                {
                    // UpdateSwfFileSync has already restored this run's backup on failure, so this
                    // branch only reports the outcome.
                    Logger.Warning("更新失败，将使用本地文件", "VERSION");
                    OnProgressUpdate?.Invoke("更新失败，使用本地文件");
                    return true; // 更新失败也继续运行
                }
            }
            catch (Exception ex)
            {
                Logger.Error("更新流程异常", ex, "VERSION");
                HideUpdateForm();
                OnProgressUpdate?.Invoke("更新异常，使用本地文件");
                return true; // 异常时继续运行
            }
        }

        /// <summary>
        /// 从版本API获取远程版本号
        /// </summary>
        private string? GetRemoteVersionSync()
        {
            try
            {
                Logger.Debug("正在获取远程版本信息...", "VERSION");
                Logger.Debug("使用API地址: ", "VERSION");

                var response = httpClient.GetAsync(VERSION_API_URL);
                response.Wait(TimeSpan.FromSeconds(10));
                using (var result = response.Result)
                {
                    // A non-2xx status throws and ends in the catch returning null, the same as a
                    // timeout or DNS failure.
                    result.EnsureSuccessStatusCode();

                    var content = result.Content.ReadAsStringAsync();
                    content.Wait(TimeSpan.FromSeconds(5));

                    var json = content.Result;
                    Logger.Debug($"版本API响应: {json}", "VERSION");

                    // System.Text.Json matches property names case-sensitively by default, so the
                    // reply must use the lowercase keys status and data; a malformed body throws
                    // JsonException and yields null.
                    var apiResponse = JsonSerializer.Deserialize<ApiResponse>(json);
                    if (apiResponse != null && apiResponse.status == 0 && !string.IsNullOrEmpty(apiResponse.data))
                    {
                        // For {"status":0,"data":" 1.2.3 "} this returns "1.2.3"; status 1 or data
                        // "" falls through to the warning and null.
                        var remoteVersion = apiResponse.data.Trim();
                        Logger.Info($"远程版本号: '{remoteVersion}' (长度: {remoteVersion.Length})", "VERSION");
                        return remoteVersion;
                    }

                    Logger.Warning("API响应格式无效", "VERSION");
                    return null;
                }
            }
            catch (System.Exception ex)
            {
                Logger.Warning($"获取远程版本失败: {ex.Message}", "VERSION");
                return null;
            }
        }

        /// <summary>
        /// Downloads the production SWF for the given version, replaces game.swf and records the
        /// version; it returns false only after an exception, having restored this run's backup if
        /// one was made.
        /// </summary>
        private bool UpdateSwfFileSync(string version)
        {
            var backedUp = false; // 只恢复本次更新所做的备份（旧备份可能早于当前文件）
            try
            {
                Logger.Info("开始下载更新文件", "VERSION");
                OnProgressUpdate?.Invoke("正在下载最新版本...");
                
                // A template with malformed braces makes string.Format throw FormatException here,
                // before any file is touched.
                string downloadUrl = string.Format(PROD_DOWNLOAD_URL_TEMPLATE, version);
                Logger.Info($"下载地址: {downloadUrl}", "VERSION");

                var response = httpClient.GetAsync(downloadUrl);
                response.Wait(TimeSpan.FromSeconds(60));
                using (var result = response.Result)
                {
                    result.EnsureSuccessStatusCode();

                    var bytes = result.Content.ReadAsByteArrayAsync();
                    bytes.Wait(TimeSpan.FromSeconds(30));
                    
                    Logger.Debug($"下载完成，文件大小: {bytes.Result.Length} 字节", "VERSION");
                    OnProgressUpdate?.Invoke("下载完成，正在保存文件...");

                    // 保存到用户数据目录（与AppPaths.swfDir保持一致）
                    var swfDir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "ShenXianDaoWeiDuan", "SWF");
                    // CreateDirectory does nothing when the folder exists and creates it on a
                    // first install, so the write below has a target.
                    Directory.CreateDirectory(swfDir);
                    
                    var swfPath = Path.Combine(swfDir, "game.swf");
                    
                    // 备份原文件
                    if (System.IO.File.Exists(swfPath))
                    {
                        // There is a single backup slot: each update overwrites game.swf.backup,
                        // so only the file from just before this update is kept.
                        var backupPath = swfPath + ".backup";
                        System.IO.File.Copy(swfPath, backupPath, true);
                        backedUp = true;
                        Logger.Debug($"原文件已备份到: {backupPath}", "VERSION");
                    }

                    // If this write throws, the catch copies the backup back over a possibly
                    // partial game.swf.
                    System.IO.File.WriteAllBytes(swfPath, bytes.Result);
                    Logger.Debug($"新文件已保存到: {swfPath}", "VERSION");

                    OnProgressUpdate?.Invoke("文件保存完成，正在更新版本信息...");

                    // SaveLocalVersion catches its own errors, so a failure there still returns
                    // true with currentVersion unchanged, and the next check downloads again.
                    SaveLocalVersion(version); // 使用实际的服务器版本号

                    OnProgressUpdate?.Invoke("版本更新完成");
                    return true;
                }
            }
            catch (System.Exception ex)
            {
                Logger.Error("更新 SWF 文件失败", ex, "VERSION");
                OnProgressUpdate?.Invoke("更新失败，正在恢复...");

                // 尝试恢复备份
                try
                {
                    // The paths are rebuilt because the variables from the try block are out of
                    // scope in the catch.
                    var swfDir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "ShenXianDaoWeiDuan", "SWF");
                    var swfPath = Path.Combine(swfDir, "game.swf");
                    var backupPath = swfPath + ".backup";
                    // If the download fails before the backup step, backedUp is still false, so a
                    // game.swf.backup left by an earlier run is not copied over the current file.
                    if (backedUp && System.IO.File.Exists(backupPath))
                    {
                        System.IO.File.Copy(backupPath, swfPath, true);
                        Logger.Debug("已从备份恢复原文件", "VERSION");
                        OnProgressUpdate?.Invoke("已恢复原文件");
                    }
                    else
                    {
                        OnProgressUpdate?.Invoke("更新失败，无备份可恢复");
                    }
                }
                catch (System.Exception restoreEx)
                {
                    Logger.Error("恢复备份失败", restoreEx, "VERSION");
                    OnProgressUpdate?.Invoke("恢复失败");
                }

                // False only makes ExecuteUpdateProcess report the failure; the game still starts
                // with whatever game.swf is now on disk.
                return false;
            }
        }

        private void ShowLoadingForm(string message)
        {
            try
            {
                if (loadingForm == null || loadingForm.IsDisposed)
                {
                    loadingForm = new LoadingForm(message);
                }
                else
                {
                    loadingForm.UpdateMessage(message);
                }

                if (!loadingForm.Visible)
                {
                    loadingForm.Show();
                }
                
                // 强制刷新界面
                Application.DoEvents();
            }
            catch (Exception ex)
            {
                Logger.Error("显示加载窗体失败", ex, "UI");
            }
        }

        private void HideLoadingForm()
        {
            try
            {
                if (loadingForm != null && !loadingForm.IsDisposed)
                {
                    loadingForm.Hide();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("隐藏加载窗体失败", ex, "UI");
            }
        }

        /// <summary>
        /// Reuses the window while it is still alive and only changes its text; UI errors are
        /// logged and swallowed so they can't abort the update.
        /// </summary>
        private void ShowUpdateForm(string message)
        {
            try
            {
                if (updateForm == null || updateForm.IsDisposed)
                {
                    updateForm = new UpdateForm(message);
                }
                else
                {
                    updateForm.UpdateMessage(message);
                }

                if (!updateForm.Visible)
                {
                    updateForm.Show();
                }
                
                // 强制刷新界面
                Application.DoEvents();
            }
            catch (Exception ex)
            {
                Logger.Error("显示更新窗体失败", ex, "UI");
            }
        }

        private void UpdateFormMessage(string message)
        {
            try
            {
                if (updateForm != null && !updateForm.IsDisposed)
                {
                    updateForm.UpdateMessage(message);
                    Application.DoEvents();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("更新窗体消息失败", ex, "UI");
            }
        }

        /// <summary>
        /// Hides rather than disposes, so the next ShowUpdateForm can reuse the same window.
        /// </summary>
        private void HideUpdateForm()
        {
            try
            {
                if (updateForm != null && !updateForm.IsDisposed)
                {
                    updateForm.Hide();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("隐藏更新窗体失败", ex, "UI");
            }
        }

        /// <summary>
        /// Returns "unknown" for a missing file, an empty Version, unreadable JSON or any read
        /// error, so the next comparison sees a mismatch and downloads.
        /// </summary>
        private string LoadLocalVersion()
        {
            try
            {
                // 获取版本配置文件路径
                var configPath = GetVersionConfigPath();
                
                if (System.IO.File.Exists(configPath))
                {
                    var json = System.IO.File.ReadAllText(configPath);
                    // The key must be spelled Version, as SaveLocalVersion writes it, because
                    // deserialization is case-sensitive by default.
                    var versionInfo = System.Text.Json.JsonSerializer.Deserialize<VersionInfo>(json);
                    
                    if (versionInfo != null && !string.IsNullOrEmpty(versionInfo.Version))
                    {
                        Logger.Debug($"从配置文件读取版本号: {versionInfo.Version}", "VERSION");
                        return versionInfo.Version;
                    }
                }
                
                // 如果配置文件不存在，返回默认值
                Logger.Debug("未找到版本配置文件，使用默认版本", "VERSION");
                return "unknown";
            }
            catch (Exception ex)
            {
                Logger.Error("加载本地版本失败", ex, "VERSION");
                return "unknown";
            }
        }

        /// <summary>
        /// Always writes to the user data folder, whichever path LoadLocalVersion read, and updates
        /// currentVersion only after the write succeeds.
        /// </summary>
        private void SaveLocalVersion(string version)
        {
            try
            {
                // 使用与AppPaths.dataDir相同的路径（基于ApplicationData）
                var dataDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "ShenXianDaoWeiDuan");
                Directory.CreateDirectory(dataDir);
                
                var configPath = Path.Combine(dataDir, VERSION_CONFIG_FILE);
                var versionInfo = new VersionInfo
                {
                    Version = version,
                    LastUpdated = DateTime.Now
                };

                // LastUpdated is written in local time and is not read back by this class.
                var json = System.Text.Json.JsonSerializer.Serialize(versionInfo, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                System.IO.File.WriteAllText(configPath, json);
                
                currentVersion = version;
                Logger.Info($"版本配置已保存到: {configPath}, 版本: {version}", "VERSION");
            }
            catch (Exception ex)
            {
                Logger.Error("保存本地版本失败", ex, "VERSION");
            }
        }

        /// <summary>
        /// Returns the value loaded at construction or the one from the last successful save.
        /// </summary>
        public string GetCurrentVersion()
        {
            return currentVersion;
        }

        public string GetEnvironmentInfo()
        {
            return "RELEASE模式";
        }

        public bool IsDebugMode()
        {
            return false;
        }

        /// <summary>
        /// LoadTestEnvironmentSwf returns true even when its download fails, so true here doesn't
        /// confirm a new file; the catch only covers exceptions that escape it.
        /// </summary>
        public bool ForceUpdateFromTestEnvironment()
        {
            try
            {
                Logger.Info("强制从测试环境更新SWF文件", "VERSION");
                return LoadTestEnvironmentSwf();
            }
            catch (Exception ex)
            {
                Logger.Error("强制从测试环境更新失败", ex, "VERSION");
                return false;
            }
        }

        /// <summary>
        /// Makes the same call as ForceUpdateFromTestEnvironment and has the same return behaviour.
        /// </summary>
        public bool ForceDebugModeUpdate()
        {
            try
            {
                Logger.Info("强制执行调试模式更新", "VERSION");
                return LoadTestEnvironmentSwf();
            }
            catch (Exception ex)
            {
                Logger.Error("强制调试模式更新失败", ex, "VERSION");
                return false;
            }
        }

        public string GetStatusInfo()
        {
            var env = GetEnvironmentInfo();
            return $"环境: {env}, 版本: {currentVersion}";
        }

        public bool IsLoggingEnabled()
        {
            return true;
        }

        /// <summary>
        /// Call this after the version check: once the client is disposed, a later check hits
        /// ObjectDisposedException, which its catch turns into the local-file fallback.
        /// </summary>
        public void Dispose()
        {
            try
            {
                httpClient?.Dispose();
                
                // 清理窗体
                if (loadingForm != null && !loadingForm.IsDisposed)
                {
                    loadingForm.Close();
                    loadingForm.Dispose();
                }
                
                if (updateForm != null && !updateForm.IsDisposed)
                {
                    updateForm.Close();
                    updateForm.Dispose();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("释放VersionManager资源失败", ex, "VERSION");
            }
        }

        // 版本配置数据类
        public class VersionInfo
        {
            /// <summary>
            /// Serialized under the key Version; an empty value is treated by LoadLocalVersion as
            /// "unknown".
            /// </summary>
            public string Version { get; set; } = "";
            public DateTime LastUpdated { get; set; } = DateTime.Now;
        }

        // API响应数据类
        public class ApiResponse
        {
            /// <summary>
            /// 0 means success; any other value makes GetRemoteVersionSync return null.
            /// </summary>
            public int status { get; set; }
            public string data { get; set; } = "";
        }
    }
}
