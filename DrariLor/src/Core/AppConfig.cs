/*
 * Loads backend settings from config.json beside the executable, falling back to a default
 * instance (local BaseUrl, no token) when the file is absent, unparseable or a JSON null;
 * ResolveUrl then accepts either full URLs or bare paths.
 */
using System;
using System.IO;
using System.Text.Json;

namespace DrariLor.Core;

/// <summary>
/// 程序旁 config.json 的配置：后端地址与客户端令牌。
/// </summary>
public sealed class AppConfig
{
    public string BaseUrl { get; init; } = "http://localhost:5080";
    public string? ClientToken { get; init; }
    public bool HasClientToken => !string.IsNullOrEmpty(ClientToken);

    /// <summary>
    /// camelCase maps keys such as baseUrl onto the properties.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>读 config.json；文件缺失用默认值，无法解析时记日志后同样用默认值。</summary>
    public static AppConfig Load()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "config.json");
        if (!File.Exists(path)) return new AppConfig();
        try
        {
            return JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(path), JsonOpts) ?? new AppConfig();
        }
        catch (Exception ex)
        {
            Logger.Warn("[AppConfig] config.json 读取失败，使用默认配置: " + ex.Message);
            return new AppConfig();
        }
    }

    /// <summary>绝对 http(s) 地址原样返回；其余视为路径，拼到 BaseUrl 后。</summary>
    public string ResolveUrl(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var abs) && (abs.Scheme == Uri.UriSchemeHttp || abs.Scheme == Uri.UriSchemeHttps))
            return url;
        return BaseUrl.TrimEnd('/') + "/" + url.TrimStart('/');
    }
}
