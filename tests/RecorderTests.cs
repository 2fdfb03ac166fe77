/*
 * Checks the UI-facing path: a recording made through the API is listed and verifies, starting
 * with neither a licence nor simulation is refused with 402, and the served page carries the UI
 * token and links a script that can be fetched.
 */
using System.Net;
using System.Text.Json.Nodes;

namespace DALLELIA.Recorder.Tests;

public class RecorderTests
{
    [Fact]
    public async Task Recording_from_the_ui_is_listed_and_verifies()
    {
        await using var t = await TestHost.Start();
        // The token is 32 uppercase hex characters.
        Assert.Matches("^[0-9A-F]{32}$", t.Token);
        var id = await t.Record();
        var items = (await t.Get("/api/app/recordings"))["items"]!.AsArray();
        Assert.Equal(id, items[0]!["id"]!.ToString());
        // The recording lists one marker, and verification passes for both the hash and the
        // signature.
        Assert.Equal(1, items[0]!["markers"]!.GetValue<int>());
        var (code, v) = await t.Post($"/api/app/recordings/{id}/verify");
        Assert.Equal(HttpStatusCode.OK, code);
        Assert.True(v!["ok"]!.GetValue<bool>());
        Assert.True(v["sig_ok"]!.GetValue<bool>());
    }

    [Fact]
    public async Task Start_without_licence_or_simulation_answers_402()
    {
        await using var t = await TestHost.Start(simulation: false);
        var (code, body) = await t.Post("/api/app/record/start", new { title = "x" });
        // The 402 body includes the licence state, and no session is created.
        Assert.Equal((HttpStatusCode)402, code);
        Assert.False(body!["license"]!["valid"]!.GetValue<bool>());
        Assert.Null((await t.Get("/api/app/record/state"))["session"]);
    }

    [Fact]
    public async Task Page_carries_the_token_and_its_script_is_served()
    {
        await using var t = await TestHost.Start(simulation: false);
        var html = await t.C.GetStringAsync("/");
        Assert.Contains($"<meta name=\"dallelia-ui\" content=\"{t.Token}\">", html);
        // The script path is taken from the page's first script tag and must be served with 200.
        var script = System.Text.RegularExpressions.Regex.Match(html, "<script src=\"([^\"]+)\"").Groups[1].Value;
        using var r = await t.C.GetAsync("/" + script);
        Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        Assert.Contains("x-ui", await r.Content.ReadAsStringAsync());
    }
}
