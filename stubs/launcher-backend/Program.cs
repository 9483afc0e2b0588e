// 替身（stand-in）：launcher-backend 的本地替代品，不是真正的后端。
// 只提供 RemoteConfigService 与 VersionCheckService 读取的接口，每次请求都从自带的 data/ 目录现算，
// 回应统一包成 {"data": …}。监听地址由 --urls 指定。
using System.Security.Cryptography;
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();
var dataDir = Path.Combine(AppContext.BaseDirectory, "data");

JsonNode? ReadJson(params string[] path)
{
    var file = Path.Combine(dataDir, Path.Combine(path));
    return File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)) : null;
}

// games.json 是否把 zpkId 这个包给了 gameId 这款游戏
bool GameHasPackage(int gameId, int zpkId) =>
    ReadJson("games.json")?["games"]?.AsArray().Any(g => (int?)g?["id"] == gameId
        && (g["zpkPackages"]?.AsArray().Any(p => (int?)p?["id"] == zpkId) ?? false)) ?? false;

app.MapGet("/api/client/games", (HttpContext ctx) =>
{
    var games = ReadJson("games.json")!;
    var etag = $"\"{games["revision"]}\"";
    ctx.Response.Headers.ETag = etag;
    if (ctx.Request.Headers.IfNoneMatch == etag) return Results.StatusCode(StatusCodes.Status304NotModified);
    return Results.Json(new { data = games });
});

app.MapGet("/api/client/game/{gameId:int}/zpk/{zpkId:int}/cheat-items", (int gameId, int zpkId) =>
{
    var items = ReadJson("cheat-items", $"{zpkId}.json");
    if (items is null || !GameHasPackage(gameId, zpkId)) return Results.NotFound();
    return Results.Json(new { data = new { cheatItems = items } });
});

app.MapGet("/api/client/game/{gameId:int}/zpk/{zpkId:int}", (int gameId, int zpkId) =>
{
    var file = Path.Combine(dataDir, "zpk", $"{zpkId}.zpk");
    if (!File.Exists(file) || !GameHasPackage(gameId, zpkId)) return Results.NotFound();
    return Results.File(file, "application/octet-stream");
});

app.MapGet("/api/client/latest-version", () =>
{
    var latest = ReadJson("release", "latest.json");
    if (latest is null) return Results.NotFound();
    var file = (string)latest["file"]!;
    var bytes = File.ReadAllBytes(Path.Combine(dataDir, "release", file));
    return Results.Json(new
    {
        data = new
        {
            version = (string?)latest["version"],
            downloadUrl = "/downloads/" + file,
            sizeBytes = bytes.LongLength,
            sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
            releaseNotes = (string?)latest["releaseNotes"],
        },
    });
});

app.MapGet("/downloads/{file}", (string file) =>
{
    var path = Path.Combine(dataDir, "release", file);
    return File.Exists(path) ? Results.File(path, "application/octet-stream", fileDownloadName: file) : Results.NotFound();
});

app.Run();
