/*
 * Integration tests of RemoteConfigService against an HttpListener on a free loopback port: each
 * test swaps _handler to script the server's replies, then checks the returned data, the requests
 * recorded in _requests and the cache files left under data/. Every test starts and ends with
 * data/ deleted, so results depend only on that test's own calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DrariLor.Core;
using Xunit;

namespace DrariLor.Tests;

/// <summary>
/// RemoteConfigService 对着测试自起的回环 HttpListener。缓存都在程序旁的 data/，故这些测试同在一个类里串行。
/// </summary>
public sealed class RemoteConfigServiceTests : IDisposable
{
    private static readonly string DataDir = Path.Combine(AppContext.BaseDirectory, "data");
    private readonly HttpListener _listener = new();
    private readonly List<HttpListenerRequest> _requests = new();
    /// <summary>
    /// The default reply is 500, so a test that forgets to set a handler sees a failing server.
    /// </summary>
    private Action<HttpListenerContext> _handler = ctx => ctx.Response.StatusCode = 500;
    private readonly RemoteConfigService _service;

    public RemoteConfigServiceTests()
    {
        if (Directory.Exists(DataDir)) Directory.Delete(DataDir, recursive: true);
        // Port 0 lets the OS pick a free port; the probe is stopped so HttpListener can bind that
        // port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var baseUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}";
        probe.Stop();
        _listener.Prefixes.Add(baseUrl + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
        _service = new RemoteConfigService(new AppConfig { BaseUrl = baseUrl });
    }

    private async Task ServeAsync()
    {
        while (true)
        {
            HttpListenerContext ctx;
            // GetContextAsync throws once Dispose closes the listener, which ends the loop.
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            // Requests are recorded before the handler runs, so tests can count the calls that
            // reached the network.
            lock (_requests) _requests.Add(ctx.Request);
            _handler(ctx);
            // Closing the response is what completes each request, so handlers only set the status
            // and body.
            ctx.Response.Close();
        }
    }

    private static void Reply(HttpListenerContext ctx, string body)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        ctx.Response.OutputStream.Write(bytes);
    }

    public void Dispose()
    {
        _listener.Close();
        if (Directory.Exists(DataDir)) Directory.Delete(DataDir, recursive: true);
    }

    [Fact]
    public async Task RefreshGames_CachesList_ThenServesCacheOn304AndOnFailure()
    {
        _handler = ctx => Reply(ctx, """{"data":{"revision":"r1","games":[{"id":1,"name":"星海远征","enabled":true,"sortOrder":2,"zpkPackages":[{"id":21,"cheatItemCount":4}]}]}}""");
        var first = await _service.RefreshGamesAsync();
        Assert.Equal("r1", first!.Revision);
        Assert.Equal(4, first.Games[0].ZpkPackages[0].CheatItemCount);
        Assert.True(File.Exists(Path.Combine(DataDir, "remote_games.json")));

        _handler = ctx =>
        {
            // The service is expected to send the cached revision, quoted, as If-None-Match; a 304
            // must then yield the list cached from the first call.
            if (ctx.Request.Headers["If-None-Match"] == "\"r1\"") ctx.Response.StatusCode = 304;
            else Reply(ctx, """{"data":{"revision":"r2","games":[]}}""");
        };
        var notModified = await _service.RefreshGamesAsync();
        Assert.Equal("r1", notModified!.Revision);
        Assert.Equal("星海远征", notModified.Games[0].Name);

        // On a server error the cached list is returned instead of null.
        _handler = ctx => ctx.Response.StatusCode = 503;
        Assert.Equal("r1", (await _service.RefreshGamesAsync())!.Revision);
    }

    [Fact]
    public async Task FetchCheatItems_ReadsDataCheatItems_AndServesSameUpdatedAtFromDisk()
    {
        _handler = ctx => Reply(ctx, """{"data":{"cheatItems":[{"id":1,"name":"无限生命"},{"id":2,"name":"无限弹药"}]}}""");
        var items = await _service.FetchCheatItemsAsync(1, 11, "2026-05-02T07:11:29.123");
        Assert.Equal(new[] { "无限生命", "无限弹药" }, items!.ConvertAll(i => i.Name));
        Assert.EndsWith("/api/client/game/1/zpk/11/cheat-items", _requests[^1].Url!.AbsolutePath);

        _handler = ctx => ctx.Response.StatusCode = 500;
        var cached = await _service.FetchCheatItemsAsync(1, 11, "2026-05-02T07:11:29.123");
        Assert.Equal(2, cached!.Count);
        // Only the first call reached the server: the same package and updatedAt are served from
        // disk despite the 500 handler.
        Assert.Single(_requests);
        // The cache name holds the package id and updatedAt, with each ':' replaced by '-'.
        Assert.True(File.Exists(Path.Combine(DataDir, "cheatitems_11_2026-05-02T07-11-29.123.json")));

        // updatedAt 变了 → 重新请求；回应里没有 data.cheatItems → null
        _handler = ctx => Reply(ctx, """{"data":{"items":[]}}""");
        Assert.Null(await _service.FetchCheatItemsAsync(1, 11, "2026-06-01T00:00:00"));
    }

    [Fact]
    public async Task DownloadZpk_ReturnsBytesAndKeepsThemInData()
    {
        _handler = ctx => ctx.Response.OutputStream.Write(new byte[] { 0x5A, 0x50, 0x4B, 0x01 });

        var bytes = await _service.DownloadZpkAsync(1, 11);

        Assert.Equal(new byte[] { 0x5A, 0x50, 0x4B, 0x01 }, bytes);
        // Downloaded packages are also kept under data/, as zpk_11.zpk for package 11.
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(DataDir, "zpk_11.zpk")));
        Assert.Equal("/api/client/game/1/zpk/11", _requests[^1].Url!.AbsolutePath);
    }

    [Fact]
    public async Task DownloadVersion_NamesFileFromContentDisposition()
    {
        var name = $"DrariLor_test_{Guid.NewGuid():N}.zip";
        _handler = ctx =>
        {
            ctx.Response.AddHeader("Content-Disposition", $"attachment; filename=\"{name}\"");
            Reply(ctx, "zip");
        };

        var path = await _service.DownloadVersionAsync("/downloads/" + name);

        try
        {
            // The file goes to the temp directory under the name taken from Content-Disposition.
            Assert.Equal(Path.Combine(Path.GetTempPath(), name), path);
            Assert.Equal("zip", File.ReadAllText(path!));
            Assert.Equal("/downloads/" + name, _requests[^1].Url!.AbsolutePath);
        }
        finally { File.Delete(Path.Combine(Path.GetTempPath(), name)); }
    }

    [Fact]
    public async Task DownloadVersion_BodyTakingLongerThanApiTimeout_StillCompletes()
    {
        var name = $"DrariLor_slow_{Guid.NewGuid():N}.zip";
        _handler = ctx =>
        {
            ctx.Response.AddHeader("Content-Disposition", $"attachment; filename=\"{name}\"");
            // ContentLength64 = 2 makes the client wait for the second byte, sent after the pause,
            // so the call returns zp only if the download is not bound by the API timeout.
            ctx.Response.ContentLength64 = 2;
            Reply(ctx, "z");
            Thread.Sleep(TimeSpan.FromSeconds(9)); // 超过接口的 8 秒超时
            Reply(ctx, "p");
        };

        var path = await _service.DownloadVersionAsync("/downloads/" + name);

        try { Assert.Equal("zp", File.ReadAllText(path!)); }
        finally { File.Delete(Path.Combine(Path.GetTempPath(), name)); }
    }
}
