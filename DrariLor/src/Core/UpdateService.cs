/*
 * Performs a self-update. The new build's zip is downloaded to the temp folder with up to three
 * attempts, checked against the expected size and SHA-256, and extracted into a fixed staging
 * folder there. The updater executable and its two companion files are copied to the temp folder,
 * then started with the install folder, staging folder, executable name and current process id
 * before the WPF application shuts down. Any failure deletes the downloaded zip and reaches the
 * caller as UpdateException.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using DrariLor;

namespace DrariLor.Core;

/// <summary>
/// 升级流程：下载新版 zip → 校验 SHA256/大小 → 复制 Z10Updater.exe 到 %TEMP% →
/// 把升级参数交给 Updater → 退出主进程，由 Updater 等主进程退出后做替换。
/// </summary>
public static class UpdateService
{
    /// <summary>
    /// The only exception DownloadAndApplyAsync lets out; other errors are wrapped in it with the
    /// original kept as the inner exception.
    /// </summary>
    public sealed class UpdateException : Exception
    {
        public UpdateException(string message) : base(message) { }
        public UpdateException(string message, Exception inner) : base(message, inner) { }
    }

    public static async Task DownloadAndApplyAsync(VersionCheckService.VersionCheckResult r, IProgress<int>? progress = null)
    {
        var cfg = AppConfig.Load();
        var url = cfg.ResolveUrl(r.DownloadUrl);
        var tempDir = Path.GetTempPath();
        // The version is part of the zip name, so downloads of different versions never share a
        // file.
        var zipPath = Path.Combine(tempDir, "DrariLor_" + r.Version + ".zip");
        var staging = Path.Combine(tempDir, "Z10Update");
        try
        {
            await DownloadWithRetryAsync(url, zipPath, r.SizeBytes, progress);
            Logger.Info($"[UpdateService] 下载完成: {zipPath} ({new FileInfo(zipPath).Length} bytes)");

            VerifyZip(zipPath, r.SizeBytes, r.Sha256);
            Logger.Info("[UpdateService] zip 校验通过（大小 + SHA256）");

            // 解压到 staging（Updater 会把它复制到主程序目录）
            if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
            // Staging is deleted and recreated first so files from an earlier update cannot mix
            // in; ExtractToDirectory would also throw if a target file already existed.
            Directory.CreateDirectory(staging);
            ZipFile.ExtractToDirectory(zipPath, staging);
            Logger.Info("[UpdateService] 解压到 " + staging);

            var src = Path.Combine(AppContext.BaseDirectory, "Z10Updater.exe");
            if (!File.Exists(src)) throw new UpdateException("缺少 Z10Updater.exe，无法完成升级");
            var updaterDst = Path.Combine(tempDir, "Z10Updater.exe");
            // The updater runs from this temp copy, so no updater files inside the application
            // folder are in use while that folder is replaced.
            File.Copy(src, updaterDst, overwrite: true);
            // Z10Updater.exe 是框架依赖的启动器，需同目录的 dll 与 runtimeconfig 才能运行
            foreach (var f in new[] { "Z10Updater.dll", "Z10Updater.runtimeconfig.json" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, f), Path.Combine(tempDir, f), overwrite: true);
            Logger.Info("[UpdateService] 已复制 Z10Updater.exe 到 %TEMP%");

            var psi = new ProcessStartInfo
            {
                FileName = updaterDst,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // The updater receives its arguments in a fixed order: install folder without a
            // trailing separator, staging folder, executable name, then this process id so it can
            // wait for the process to exit.
            psi.ArgumentList.Add(AppContext.BaseDirectory.TrimEnd('\\', '/'));
            psi.ArgumentList.Add(staging);
            psi.ArgumentList.Add("DrariLor.exe");
            psi.ArgumentList.Add(Process.GetCurrentProcess().Id.ToString());
            Process.Start(psi);

            Logger.Info("[UpdateService] 已启动 Z10Updater.exe，即将退出当前进程");
            // Shutdown is marshalled to the dispatcher because after the awaits above this code
            // may be running on a thread-pool thread.
            Application.Current.Dispatcher.Invoke(() => Application.Current.Shutdown());
        }
        catch (UpdateException) { TryDelete(zipPath); throw; }
        catch (Exception ex)
        {
            // Wrapping keeps the original exception as inner while giving callers a single
            // exception type.
            TryDelete(zipPath);
            throw new UpdateException("升级失败: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Each attempt deletes any partial file and uses a fresh client with a 10-minute timeout. A
    /// failed status, a stream error or a short download counts as a failed attempt, and after the
    /// third one the last error is thrown, wrapped in UpdateException.
    /// </summary>
    private static async Task DownloadWithRetryAsync(string url, string zipPath, long expectedSize, IProgress<int>? progress)
    {
        const int maxRetry = 3;
        Exception? lastEx = null;
        for (var attempt = 1; attempt <= maxRetry; attempt++)
        {
            TryDelete(zipPath);
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
                using var resp = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                resp.EnsureSuccessStatusCode();
                // Without a Content-Length header, expectedSize serves as the progress total; a
                // mismatch is only logged because the byte count is checked after the copy.
                var total = resp.Content.Headers.ContentLength ?? expectedSize;
                if (total > 0 && expectedSize > 0 && total != expectedSize)
                {
                    Logger.Warn($"[UpdateService] 服务器 Content-Length({total}) 与预期({expectedSize}) 不一致，仍继续下载");
                }

                await using var fs = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None);
                await using var stream = await resp.Content.ReadAsStreamAsync();
                var buffer = new byte[81920];
                long read = 0;
                int n;
                while ((n = await stream.ReadAsync(buffer)) > 0)
                {
                    await fs.WriteAsync(buffer.AsMemory(0, n));
                    read += n;
                    // Percent is capped at 100, e.g. 40960 of 81920 bytes reports 50; with no
                    // known total, no progress is reported.
                    if (total > 0) progress?.Report((int)Math.Min(100, read * 100 / total));
                }
                // This exception is caught below like any other error, so a short download is
                // retried.
                if (expectedSize > 0 && read != expectedSize)
                    throw new UpdateException($"下载不完整: 期望 {expectedSize} 字节，实际 {read} 字节");
                return;
            }
            catch (Exception ex)
            {
                lastEx = ex;
                Logger.Warn($"[UpdateService] 下载第 {attempt}/{maxRetry} 次失败: {ex.Message}");
            }
        }
        throw new UpdateException($"下载失败（已重试 {maxRetry} 次）: {lastEx?.Message}", lastEx!);
    }

    private static void VerifyZip(string zipPath, long expectedSize, string? expectedSha256)
    {
        var fi = new FileInfo(zipPath);
        // A non-positive expected size skips the size check, and a null or empty hash skips the
        // hash check.
        if (expectedSize > 0 && fi.Length != expectedSize)
            throw new UpdateException($"文件大小校验失败: 实际 {fi.Length}，期望 {expectedSize}");
        if (!string.IsNullOrEmpty(expectedSha256))
        {
            var hex = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(zipPath))).ToLowerInvariant();
            // Hyphens and spaces are stripped from the expected value, so AB-CD becomes ABCD and
            // then abcd, matching the lowercase hex of the computed hash.
            var expected = expectedSha256.Replace("-", "").Replace(" ", "").ToLowerInvariant();
            if (!string.Equals(hex, expected, StringComparison.OrdinalIgnoreCase))
                throw new UpdateException("SHA256 校验失败，文件可能损坏");
        }
    }

    private static void TryDelete(string path)
    {
        // Errors are swallowed because this runs before retries and inside catch blocks, where a
        // failed delete must not replace the error being handled.
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }
}
