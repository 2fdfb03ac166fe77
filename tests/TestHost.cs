/*
 * Starts a RecorderHost on a free loopback port with fresh temp folders, reads the UI token from
 * the served page and sends it as the x-ui header on every later request. Tests then drive the
 * host through Settings, Send, Post, Get and Record, and dispose the instance to stop it. Record
 * polls the state endpoint with Until until the session reports done.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DALLELIA.Recorder.Tests;

/// <summary>RecorderHost started as the headless start joins it, on a free port with temp folders.</summary>
public sealed class TestHost : IAsyncDisposable
{
    public RecorderHost H { get; }
    public HttpClient C { get; }
    public string Token { get; private set; } = "";
    /// <summary>
    /// Each instance creates its own pair of temp folders, so two hosts never share data or output
    /// folders.
    /// </summary>
    public string Data { get; } = Temp();
    public string Output { get; } = Temp();

    private TestHost()
    {
        H = new RecorderHost(Data, FreePort());
        C = new HttpClient { BaseAddress = new Uri(H.Url) };
    }

    public static string Temp() => Directory.CreateTempSubdirectory("dallelia-test-").FullName;

    public static int FreePort()
    {
        // Port 0 lets the OS pick a free port, and the listener is stopped straight away so the
        // host can bind that port.
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        var port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        return port;
    }

    public static async Task<TestHost> Start(bool simulation = true)
    {
        var t = new TestHost();
        await t.H.StartAsync(Path.Combine(AppContext.BaseDirectory, "web"));
        t.Token = Regex.Match(await t.C.GetStringAsync("/"), "name=\"dallelia-ui\" content=\"([0-9A-F]+)\"").Groups[1].Value;
        t.C.DefaultRequestHeaders.Add("x-ui", t.Token);
        if (simulation) await t.Settings(new JsonObject { ["simulation"] = true });
        return t;
    }

    /// <summary>PUT /api/app/settings with the temp output folder and no free-space floor.</summary>
    public Task<HttpResponseMessage> Settings(JsonObject s)
    {
        // The ??= operator only fills keys the caller left out. For example, Start's
        // {simulation:true} becomes {simulation:true, output:<temp folder>, min_free_gb:0}, while
        // a caller's own output value is kept.
        s["output"] ??= Output; s["min_free_gb"] ??= 0;
        return C.PutAsJsonAsync("/api/app/settings", s);
    }

    /// <summary>Sends a JSON body with its Content-Length declared, and the external API key when one is given.</summary>
    public async Task<(HttpStatusCode code, JsonNode? body)> Send(HttpMethod m, string url, object? body = null, string? key = null)
    {
        var req = new HttpRequestMessage(m, url) { Content = body is null ? null : new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json") };
        if (key != null) req.Headers.Add("x-api-key", key);
        using var r = await C.SendAsync(req);
        var txt = await r.Content.ReadAsStringAsync();
        // An empty response body gives null instead of a parse error.
        return (r.StatusCode, txt.Length > 0 ? JsonNode.Parse(txt) : null);
    }

    /// <summary>
    /// A missing body is replaced by an empty object, so every POST sends {}.
    /// </summary>
    public Task<(HttpStatusCode code, JsonNode? body)> Post(string url, object? body = null) => Send(HttpMethod.Post, url, body ?? new { });
    public async Task<JsonNode> Get(string url) => JsonNode.Parse(await C.GetStringAsync(url))!;

    /// <summary>Starts a recording from the UI, adds a marker, stops it and waits for its certificate.</summary>
    public async Task<string> Record(string title = "Phiên thử", string kind = "manual")
    {
        var (code, s) = await Post("/api/app/record/start", new { kind, title, source = new { type = "display", id = @"\\.\DISPLAY1" } });
        Assert.Equal(HttpStatusCode.OK, code);
        await Post("/api/app/record/marker", new { label = "Mốc 1" });
        await Post("/api/app/record/stop");
        // The stop call does not wait for the session to finish, so the state endpoint is polled
        // until the session status reads done.
        await Until(async () => (await Get("/api/app/record/state"))["session"]?["status"]?.ToString() == "done");
        return s!["id"]!.ToString();
    }

    public static async Task Until(Func<Task<bool>> ok, int seconds = 30)
    {
        // Each round checks ok first, then the deadline, then waits 100 ms, so the 30 s default
        // allows roughly 300 polls before TimeoutException.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); !await ok(); await Task.Delay(100))
            if (DateTime.UtcNow > end) throw new TimeoutException("Hết thời gian chờ");
    }

    public async ValueTask DisposeAsync()
    {
        await H.StopAsync();
        C.Dispose();
    }
}
