/*
 * Fetches the newest published client version from the configured server and compares it with this
 * build's own version. When the server's version is newer, it caches the result and raises an
 * event. CheckAsync does the request, parsing, comparison and dispatch, and CompareVersions with
 * Parse supplies the numeric ordering. _pending is the shared state: a view created after a check
 * reads it through PendingResult, and ClearPending empties it. Exceptions thrown inside
 * CheckAsync's body, including those from handlers it invokes directly, end in a warning log
 * entry.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DrariLor.Core;

/// <summary>
/// 首页版本角标的服务层：**拉取 + 缓存**。
/// 所有失败静默 —— 不弹框不扰民，UI 角标空着就行。
///
/// 端点 /api/client/latest-version，data.version 与本地版本对比决定本客户端是否落后
/// （去前导 v，逐段 int 比较）。
/// </summary>
public static class VersionCheckService
{
    /// <summary>远程最新版解析结果（缓存用）。</summary>
    public sealed record VersionCheckResult(
        string Version,
        string DownloadUrl,
        long SizeBytes,
        string ReleaseNotes,
        string Sha256);

    /// <summary>最近一次检测到的新版本结果。</summary>
    private static VersionCheckResult? _pending;
    /// <summary>检测完成且确认有新版本时触发。</summary>
    public static event Action<VersionCheckResult>? NewVersionFound;
    /// <summary>当前缓存的待展示结果（空 = 没有可提示的新版本）。</summary>
    public static VersionCheckResult? PendingResult => _pending;
    /// <summary>
    /// After this, PendingResult returns null until a later CheckAsync stores a newer result.
    /// </summary>
    public static void ClearPending() => _pending = null;

    /// <summary>
    /// 拉取远程版本 → 落后时记住结果并触发 NewVersionFound（全程静默不抛）。
    /// owner 句柄已创建时，事件 marshal 回 owner 的 UI 线程触发；否则在当前线程触发。
    /// </summary>
    public static async Task CheckAsync(Form? owner = null)
    {
        try
        {
            // Config is reloaded on every call, so a changed BaseUrl applies from the next check.
            var cfg = AppConfig.Load();
            using var http = RemoteConfigService.CreateHttpClient(cfg);
            using var resp = await http.GetAsync(cfg.BaseUrl + "/api/client/latest-version");
            // A non-success status counts as "nothing published" and is logged at Info, not
            // treated as a failure.
            if (!resp.IsSuccessStatusCode)
            {
                Logger.Info($"[VersionCheckService] latest-version 返回 {(int)resp.StatusCode}（无上架版本，不提示）");
                return;
            }
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var root = doc.RootElement;
            // A missing or non-object data, or a missing version, returns silently with no log
            // line.
            if (!root.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object) return;
            if (!data.TryGetProperty("version", out var verEl)) return;
            // GetString throws when version is not a JSON string or null, which lands in the outer
            // catch.
            var latest = verEl.GetString() ?? "";
            if (string.IsNullOrEmpty(latest)) return;

            var url = data.TryGetProperty("downloadUrl", out var u) ? u.GetString() ?? "" : "";
            // sizeBytes is read only when it is a JSON number, otherwise 0.
            var size = data.TryGetProperty("sizeBytes", out var s) && s.ValueKind == JsonValueKind.Number ? s.GetInt64() : 0;
            var notes = data.TryGetProperty("releaseNotes", out var n) ? n.GetString() ?? "" : "";
            var sha256 = data.TryGetProperty("sha256", out var sh) ? sh.GetString() ?? "" : "";

            // Example: remote "1.0" parses to [1,0,0] against local [0,4,3], giving a negative
            // result, so the check continues; remote "v0.4.3" gives 0 and returns here.
            if (CompareVersions("v0.4.3", latest) >= 0)   // 本地 ≥ 远程，不提示
            {
                Logger.Info($"[VersionCheckService] 本地 v0.4.3 >= 远程 {latest}，无需提示");
                return;
            }

            // Math.Min keeps the slice valid when the hash is shorter than 12 characters.
            Logger.Info($"[VersionCheckService] 发现新版本 {latest}（本地 v0.4.3，size={size}，sha256={sha256[..Math.Min(12, sha256.Length)]}…）");
            var result = new VersionCheckResult(latest, url, size, notes, sha256);
            // Cached before the event fires, so a view created later still finds it through
            // PendingResult.
            _pending = result;

            // owner 句柄已创建时 marshal 回其 UI 线程触发事件
            if (owner != null && owner.IsHandleCreated)
            {
                try
                {
                    // BeginInvoke only queues the call, so exceptions from handlers run this way
                    // happen on the UI thread, outside this try.
                    owner.BeginInvoke(() => NewVersionFound?.Invoke(result));
                    return;   // 已 marshal 回 owner UI 线程触发事件
                }
                catch { /* owner 可能刚被关闭，fallback 到本线程发 */ }
            }
            // fallback：owner==null / handle 失败，在本线程发
            NewVersionFound?.Invoke(result);
        }
        catch (Exception ex)
        {
            Logger.Warn("[VersionCheckService] 版本检测失败(静默): " + ex.Message);
        }
    }

    /// <summary>逐段比较版本号：local 更新返回正数，相同返回 0，remote 更新返回负数。</summary>
    public static int CompareVersions(string local, string remote)
    {
        var l = Parse(local); var r = Parse(remote);
        for (var i = 0; i < 3; i++)
        {
            if (l[i] != r[i]) return l[i].CompareTo(r[i]);
        }
        return 0;
    }

    /// <summary>
    /// Trims, strips leading v/V, and splits on dots. Any segment that is not an integer becomes 0,
    /// and the result is padded with zeros to exactly three. Examples: "2" gives [2,0,0];
    /// "1.2.3-beta" gives [1,2,0].
    /// </summary>
    private static int[] Parse(string version) =>
        version.Trim().TrimStart('v', 'V').Split('.').Select(x => int.TryParse(x, out var n) ? n : 0)
               .Concat(new[] { 0, 0, 0 }).Take(3).ToArray();
}
