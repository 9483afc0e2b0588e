/*
 * Wraps the launcher backend's client HTTP endpoints and keeps copies of their results on disk in
 * a data folder beside the executable. Requests go through one HttpClient from CreateHttpClient,
 * which has an 8-second timeout and sends the client token when one is configured; the installer
 * download builds its own client with a longer timeout. The game list is revalidated with an ETag
 * taken from the cached revision and falls back to the cached copy on failure. Cheat item lists
 * and ZPK files are served from disk first and fetched only when no usable file exists. Failures
 * are logged and turned into null or the cached value rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace DrariLor.Core;

/// <summary>
/// launcher-backend 远程接口封装。
/// </summary>
public sealed class RemoteConfigService
{
    /// <summary>
    /// Built once from AppConfig.Load() when the type is first used, so every caller of Default
    /// shares one HttpClient.
    /// </summary>
    public static RemoteConfigService Default { get; } = new(AppConfig.Load());

    private readonly AppConfig _config;
    /// <summary>
    /// Every method except DownloadVersionAsync sends through this client, so all of them share its
    /// 8-second timeout and token header.
    /// </summary>
    private readonly HttpClient _http;

    public string BaseUrl => _config.BaseUrl;

    public RemoteConfigService(AppConfig config)
    {
        _config = config;
        _http = CreateHttpClient(config);
    }

    public static HttpClient CreateHttpClient(AppConfig config)
    {
        // When the config has no token, no X-Client-Token header is added at all;
        // TryAddWithoutValidation skips header format checks.
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
        if (config.HasClientToken)
        {
            client.DefaultRequestHeaders.TryAddWithoutValidation("X-Client-Token", config.ClientToken);
        }
        return client;
    }

    /// <summary>
    /// Reads ignore property-name casing. Cache files are written as indented camelCase and read
    /// back with these same options.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    private string GamesCachePath => Path.Combine(AppContext.BaseDirectory, "data", "remote_games.json");

    /// <summary>
    /// Returns null both when the file is missing and when it cannot be read or parsed, so
    /// RefreshGamesAsync treats a corrupt cache like an absent one and sends no If-None-Match.
    /// </summary>
    private ClientGamesSummary? LoadGamesCache()
    {
        try
        {
            if (!File.Exists(GamesCachePath)) return null;
            return JsonSerializer.Deserialize<ClientGamesSummary>(File.ReadAllText(GamesCachePath), JsonOpts);
        }
        catch (Exception ex)
        {
            Logger.Warn("[RemoteConfigService] 列表缓存解析失败: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Write errors are logged and swallowed, so a failed save never turns a successful refresh
    /// into a failure; the next refresh just has an older revision, or none, to send.
    /// </summary>
    private void SaveGamesCache(ClientGamesSummary s)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(GamesCachePath)!);
            File.WriteAllText(GamesCachePath, JsonSerializer.Serialize(s, JsonOpts));
        }
        catch (Exception ex)
        {
            Logger.Warn("[RemoteConfigService] 写列表缓存失败: " + ex.Message);
        }
    }

    /// <summary>GET /api/client/games，命中 ETag 返回缓存；失败回退缓存。</summary>
    public async Task<ClientGamesSummary?> RefreshGamesAsync()
    {
        // Loaded before the request because the same object is both the ETag source and the
        // fallback for every failure path below.
        var cached = LoadGamesCache();
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, $"{_config.BaseUrl}/api/client/games");
            if (cached is not null)
            {
                // The revision is wrapped in double quotes to form an ETag, e.g. revision 42 sends
                // If-None-Match: "42"; a 304 reply then means the cached summary is still current.
                req.Headers.TryAddWithoutValidation("If-None-Match", $"\"{cached.Revision}\"");
            }
            using var resp = await _http.SendAsync(req);
            if (resp.StatusCode == HttpStatusCode.NotModified)
            {
                Logger.Info("[RemoteConfigService] 列表未变更(304)，使用缓存");
                return cached;
            }
            if (!resp.IsSuccessStatusCode)
            {
                Logger.Warn($"[RemoteConfigService] games 接口返回 {(int)resp.StatusCode}");
                return cached;
            }
            var text = await resp.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(text);
            // The list must sit in a top-level data object; if data is missing or not an object,
            // the cached list is kept and not overwritten.
            if (!doc.RootElement.TryGetProperty("data", out var dataEl) || dataEl.ValueKind != JsonValueKind.Object)
            {
                return cached;
            }
            var summary = JsonSerializer.Deserialize<ClientGamesSummary>(dataEl.GetRawText(), JsonOpts);
            // Only a non-null summary is saved and returned; a JSON null in data falls through to
            // returning the cached copy.
            if (summary is not null) { SaveGamesCache(summary); Logger.Info($"[RemoteConfigService] 已刷新游戏列表(revision={summary.Revision})"); return summary; }
        }
        catch (Exception ex)
        {
            Logger.Warn("[RemoteConfigService] 拉取游戏列表异常(回退缓存): " + ex.Message);
        }
        return cached;
    }

    /// <summary>
    /// Turns any string into one file-name segment: colons become hyphens first, then slashes,
    /// backslashes and characters the platform forbids in file names become underscores. For
    /// example a:b/c becomes a-b/c and then a-b_c. Null or empty input, and the results . or ..,
    /// map to na, so the name can never point at the current or parent folder.
    /// </summary>
    private static string SanitizeCacheKey(string? updatedAt)
    {
        // "2026-05-02T07:11:29.123" → "2026-05-02T07-11-29.123" 用于文件名
        if (string.IsNullOrEmpty(updatedAt)) return "na";
        var chars = updatedAt.Replace(':', '-').ToCharArray();
        var invalid = Path.GetInvalidFileNameChars();
        for (var i = 0; i < chars.Length; i++)
        {
            if (chars[i] == '/' || chars[i] == '\\' || Array.IndexOf(invalid, chars[i]) >= 0) chars[i] = '_';
        }
        var key = new string(chars);
        if (key == "." || key == "..") return "na";
        return key;
    }

    /// <summary>按 zpk 拉 cheat 项清单。</summary>
    public async Task<List<RemoteCheatItem>?> FetchCheatItemsAsync(int gameId, int zpkId, string? updatedAt)
    {
        // 缓存文件：data/cheatitems_<zpkId>_<updatedAt>.json，同 updatedAt 命中磁盘缓存
        var cacheFile = Path.Combine(AppContext.BaseDirectory, "data", $"cheatitems_{zpkId}_{SanitizeCacheKey(updatedAt)}.json");
        // Because updatedAt is part of the file name, a changed server timestamp gives a new file
        // and a fresh fetch; files for older timestamps are left in place. A null updatedAt always
        // maps to the same _na file.
        if (File.Exists(cacheFile))
        {
            try
            {
                var text = await File.ReadAllTextAsync(cacheFile);
                var fromFile = JsonSerializer.Deserialize<List<RemoteCheatItem>>(text, JsonOpts);
                // A file holding JSON null, or one that fails to read or parse, falls through to
                // the network fetch.
                if (fromFile is not null) return fromFile;
            }
            catch { /* 缓存损坏 → 重新拉取 */ }
        }

        try
        {
            using var resp = await _http.GetAsync($"{_config.BaseUrl}/api/client/game/{gameId}/zpk/{zpkId}/cheat-items");
            if (!resp.IsSuccessStatusCode)
            {
                Logger.Warn($"[RemoteConfigService] 拉取 cheatItems {zpkId} 返回 {(int)resp.StatusCode}");
                return null;
            }
            var text = await resp.Content.ReadAsStringAsync();
            Logger.Info($"[RemoteConfigService] cheatItems API raw length={text.Length}");
            using var doc = JsonDocument.Parse(text);
            if (!doc.RootElement.TryGetProperty("data", out var dataEl) || dataEl.ValueKind != JsonValueKind.Object)
            {
                Logger.Warn($"[RemoteConfigService] cheatItems {zpkId} 返回缺少 data 对象");
                return null;
            }
            // The items must sit at data.cheatItems as an array; anything else returns null and
            // writes no cache file.
            if (!dataEl.TryGetProperty("cheatItems", out var itemsEl) || itemsEl.ValueKind != JsonValueKind.Array)
            {
                Logger.Warn($"[RemoteConfigService] cheatItems {zpkId} 返回 data 中无 cheatItems 数组");
                return null;
            }
            var items = JsonSerializer.Deserialize<List<RemoteCheatItem>>(itemsEl.GetRawText(), JsonOpts);
            // A count of -1 in the log marks a null deserialization result; in that case null is
            // returned and no cache file is written.
            Logger.Info($"[RemoteConfigService] cheatItems {zpkId} 反序列化出 {items?.Count ?? -1} 项");
            if (items is not null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(cacheFile)!);
                // After this write, the next call with the same zpkId and updatedAt returns from
                // disk. If the write throws, the catch below makes the call return null even
                // though the items parsed.
                await File.WriteAllTextAsync(cacheFile, JsonSerializer.Serialize(items, JsonOpts));
            }
            return items;
        }
        catch (Exception ex)
        {
            Logger.Warn($"[RemoteConfigService] 拉取 cheatItems {zpkId} 异常: {ex.Message}");
            return null;
        }
    }

    /// <summary>下载 ZPK 二进制，落到 <c>data/</c>（默认 <c>zpk_&lt;zpkId&gt;.zpk</c>），返回字节。失败返回 null（已写日志）。</summary>
    public async Task<byte[]?> DownloadZpkAsync(int gameId, int zpkId, string? fileName = null)
    {
        // A caller-supplied name goes through SanitizeCacheKey so it stays a single file name
        // inside data; without one the name comes from zpkId, e.g. zpkId 7 gives zpk_7.zpk. The
        // cached file is keyed by this name only, not by gameId.
        var safeFileName = string.IsNullOrWhiteSpace(fileName) ? $"zpk_{zpkId}.zpk" : SanitizeCacheKey(fileName);
        var target = Path.Combine(AppContext.BaseDirectory, "data", safeFileName);
        // A zero-length file counts as absent, so an empty leftover triggers a fresh download; a
        // read error also falls through to downloading.
        if (File.Exists(target) && new FileInfo(target).Length > 0)
        {
            // 已缓存：直接读盘（避免重复流量）
            try { return await File.ReadAllBytesAsync(target); }
            catch (Exception ex) { Logger.Warn("[RemoteConfigService] 读 zpk 缓存失败: " + ex.Message); }
        }
        try
        {
            using var resp = await _http.GetAsync($"{_config.BaseUrl}/api/client/game/{gameId}/zpk/{zpkId}");
            if (!resp.IsSuccessStatusCode)
            {
                Logger.Warn($"[RemoteConfigService] 下载 ZPK {zpkId} 返回 {(int)resp.StatusCode}");
                return null;
            }
            // The whole body is buffered in memory, written to the cache file and returned as the
            // same array.
            var bytes = await resp.Content.ReadAsByteArrayAsync();
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await File.WriteAllBytesAsync(target, bytes);
            Logger.Info($"[RemoteConfigService] 已下载 ZPK {zpkId} -> {target} ({bytes.Length} bytes)");
            return bytes;
        }
        catch (Exception ex)
        {
            Logger.Warn($"[RemoteConfigService] 下载 ZPK {zpkId} 异常: {ex.Message}");
            return null;
        }
    }

    /// <summary>下载安装包；失败返回 null。下载完成后用 Content-Disposition 决定本地文件名。</summary>
    public async Task<string?> DownloadVersionAsync(string downloadUrl)
    {
        try
        {
            var url = _config.ResolveUrl(downloadUrl);
            // 安装包较大：单独的客户端，整段下载不受接口 8 秒超时所限
            using var http = CreateHttpClient(_config);
            // The timeout is set before the first request, since HttpClient rejects Timeout
            // changes after it has sent one.
            http.Timeout = TimeSpan.FromMinutes(10);
            using var resp = await http.GetAsync(url);
            if (!resp.IsSuccessStatusCode)
            {
                Logger.Warn($"[RemoteConfigService] 下载安装包返回 {(int)resp.StatusCode}");
                return null;
            }
            var bytes = await resp.Content.ReadAsByteArrayAsync();
            // FileNameStar, the encoded form, is preferred over the plain FileName; when neither
            // is sent, a timestamped .exe name is used.
            var name = resp.Content.Headers.ContentDisposition?.FileNameStar
                       ?? resp.Content.Headers.ContentDisposition?.FileName
                       ?? $"Z10Update_{DateTime.Now:yyyyMMddHHmmss}.exe";
            // 清理 Content-Disposition 里的引号 / 路径，避免 PathCombine 出错
            name = name.Replace("\"", "").Trim();
            // Path.GetFileName drops any directory part the server sent, so the file lands
            // directly in the temp folder; an existing file with that name is overwritten.
            name = Path.GetFileName(name);
            // 落到 %TEMP%
            var dst = Path.Combine(Path.GetTempPath(), name);
            File.WriteAllBytes(dst, bytes);
            Logger.Info($"[RemoteConfigService] 已下载安装包 -> {dst} ({bytes.Length} bytes)");
            return dst;
        }
        catch (Exception ex)
        {
            Logger.Warn("[RemoteConfigService] 下载安装包异常: " + ex.Message);
            return null;
        }
    }
}
