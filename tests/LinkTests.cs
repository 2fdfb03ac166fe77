/*
 * Tests the external API under /api/ext/v1 together with its link settings and webhooks. Ext
 * prefixes the path and passes the API key to TestHost.Send. One test takes a signed session from
 * open to stop through the external API. Another checks webhook URL validation and key rotation.
 * The third runs a local web app on a free port as the webhook receiver and checks which
 * deliveries arrive and how they are signed.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace DALLELIA.Recorder.Tests;

public class LinkTests
{
    private static Task<(HttpStatusCode code, JsonNode? body)> Ext(TestHost t, HttpMethod m, string url, string? key, object? body = null) =>
        t.Send(m, "/api/ext/v1/" + url, body, key);

    [Fact]
    public async Task External_api_opens_marks_and_stops_a_signed_session()
    {
        await using var t = await TestHost.Start();
        var key = t.H.Link.Config.ApiKey;
        // A missing key or a key with one extra character is answered 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await Ext(t, HttpMethod.Get, "status", null)).code);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Ext(t, HttpMethod.Get, "status", key + "x")).code);
        Assert.Equal(t.H.DeviceId, (await Ext(t, HttpMethod.Get, "status", key)).body!["device"]!.ToString());
        Assert.NotEmpty((await Ext(t, HttpMethod.Get, "sources", key)).body!["displays"]!.AsArray());

        // A session opened through the external API is answered 201, has kind "kiosk" and caller
        // "api". Opening a second one while it runs is 409.
        var (code, s) = await Ext(t, HttpMethod.Post, "sessions", key, new { title = "Hồ sơ 1", reference = "HS-1" });
        Assert.Equal((HttpStatusCode.Created, "kiosk", "api"), (code, s!["kind"]!.ToString(), s["caller"]!.ToString()));
        var id = s["id"]!.ToString();
        Assert.Equal(HttpStatusCode.Conflict, (await Ext(t, HttpMethod.Post, "sessions", key, new { title = "Hồ sơ 2" })).code);
        Assert.Equal("Ký nhận", (await Ext(t, HttpMethod.Post, $"sessions/{id}/markers", key, new { label = "Ký nhận" })).body!["label"]!.ToString());
        // With wait=1 the stop answers only after the session finishes. Its manifest carries the
        // stop reason and reference and verifies against the public key it holds.
        var stop = (await Ext(t, HttpMethod.Post, $"sessions/{id}/stop?wait=1", key, new { reason = "Xong hồ sơ" })).body!;
        var man = stop["manifest"]!.AsObject();
        Assert.Equal(("done", "Xong hồ sơ", "HS-1"), (stop["session"]!["status"]!.ToString(), man["stop_reason"]!.ToString(), man["reference"]!.ToString()));
        Assert.True(DeviceSigner.Verify(man["device"]!["public_key"]!.ToString(), DeviceSigner.Message(man), man["sig"]!.ToString()));
        Assert.Equal("done", (await Ext(t, HttpMethod.Get, $"sessions/{id}", key)).body!["status"]!.ToString());
        Assert.Equal(HttpStatusCode.Conflict, (await Ext(t, HttpMethod.Post, $"sessions/{id}/markers", key, new { label = "muộn" })).code);
        Assert.Equal(HttpStatusCode.NotFound, (await Ext(t, HttpMethod.Post, "sessions/REC-NONE/stop", key, new { })).code);

        // With no body at all the session, the marker and the stop take their defaults.
        Assert.Equal(HttpStatusCode.Created, (await Ext(t, HttpMethod.Post, "sessions", key)).code);
        Assert.Equal("Mốc", (await Ext(t, HttpMethod.Post, $"sessions/{t.H.Studio.Current!.Id}/markers", key)).body!["label"]!.ToString());
        Assert.Equal("Phần mềm gọi dừng", (await Ext(t, HttpMethod.Post, $"sessions/{t.H.Studio.Current!.Id}/stop?wait=1", key)).body!["manifest"]!["stop_reason"]!.ToString());
        // Two sessions exist now. limit=0 still returns one item, and limit=1000 returns both.
        Assert.Single((await Ext(t, HttpMethod.Get, "sessions?limit=0", key)).body!["items"]!.AsArray());
        Assert.Equal(2, (await Ext(t, HttpMethod.Get, "sessions?limit=1000", key)).body!["items"]!.AsArray().Count);

        // A 9000-character title is answered 413. With simulation off and no licence, opening a
        // session is 402. Once the link is disabled, even the valid key gets 401.
        Assert.Equal(HttpStatusCode.RequestEntityTooLarge, (await Ext(t, HttpMethod.Post, "sessions", key, new { title = new string('a', 9000) })).code);
        await t.Settings(new JsonObject { ["simulation"] = false });
        Assert.Equal((HttpStatusCode)402, (await Ext(t, HttpMethod.Post, "sessions", key, new { title = "x" })).code);
        await t.C.PutAsJsonAsync("/api/app/link", new { enabled = false });
        Assert.Equal(HttpStatusCode.Unauthorized, (await Ext(t, HttpMethod.Get, "status", key)).code);
    }

    [Fact]
    public async Task Link_settings_check_the_webhook_and_rotate_the_key()
    {
        await using var t = await TestHost.Start(simulation: false);
        var key = t.H.Link.Config.ApiKey;
        // Rejected with 400: a non-http scheme, a URL with no scheme, and a URL longer than 300
        // characters.
        foreach (var bad in new[] { "ftp://hooks.example/x", "hooks.example/x", "http://h/" + new string('a', 300) })
            Assert.Equal(HttpStatusCode.BadRequest, (await t.C.PutAsJsonAsync("/api/app/link", new { webhook_url = bad })).StatusCode);
        // rotate_key issues a new key, so the old key now gets 401 and the new one 200. The audit
        // entry records rotated: true.
        var r = await (await t.C.PutAsJsonAsync("/api/app/link", new { rotate_key = true, webhook_url = "https://hooks.example/rec" })).Content.ReadFromJsonAsync<JsonObject>();
        Assert.Equal("https://hooks.example/rec", r!["link"]!["webhook_url"]!.ToString());
        var fresh = (await t.Get("/api/app/link"))["api_key"]!.ToString();
        Assert.NotEqual(key, fresh);
        Assert.Equal(HttpStatusCode.Unauthorized, (await Ext(t, HttpMethod.Get, "status", key)).code);
        Assert.Equal(HttpStatusCode.OK, (await Ext(t, HttpMethod.Get, "status", fresh)).code);
        Assert.True(t.H.Audit.Recent(1)[0]["data"]!["rotated"]!.GetValue<bool>());
    }

    [Fact]
    public async Task Webhook_gets_signed_test_and_kiosk_deliveries_and_manual_only_when_asked()
    {
        // Filled by the receiver's request handler with the parsed body, the raw text and the
        // signature header of each delivery.
        var got = new ConcurrentQueue<(JsonNode body, string raw, string sig)>();
        var port = TestHost.FreePort();
        var b = WebApplication.CreateSlimBuilder();
        b.WebHost.UseUrls($"http://127.0.0.1:{port}");
        b.Logging.ClearProviders();
        await using var hook = b.Build();
        hook.MapPost("/hook", async (HttpContext ctx) =>
        {
            var raw = await new StreamReader(ctx.Request.Body).ReadToEndAsync();
            got.Enqueue((JsonNode.Parse(raw)!, raw, ctx.Request.Headers["X-DALLELIA-Signature"].ToString()));
            return Results.Ok();
        });
        await hook.StartAsync();

        await using var t = await TestHost.Start();
        await t.C.PutAsJsonAsync("/api/app/link", new { webhook_url = $"http://127.0.0.1:{port}/hook" });
        // The test delivery reaches the receiver with status 200 and shows up in the packet log.
        var test = (await t.Post("/api/app/link/test")).body!;
        Assert.Equal((true, 200), (test["ok"]!.GetValue<bool>(), test["code"]!.GetValue<int>()));
        Assert.Contains((await t.Get("/api/app/link/packets?since=0"))["items"]!.AsArray(), p => p!["title"]!.ToString() == "Webhook · recording.test");

        // Manual recordings are not delivered until webhook_manual is on, so after these two
        // recordings only the test and the kiosk delivery have arrived.
        var manual = await t.Record("Thủ công");
        var kiosk = await t.Record("Kiosk", "kiosk");
        await TestHost.Until(() => Task.FromResult(got.Count == 2));
        await t.C.PutAsJsonAsync("/api/app/link", new { webhook_manual = true });
        var manual2 = await t.Record("Thủ công 2");
        await TestHost.Until(() => Task.FromResult(got.Count == 3));

        var secret = Encoding.UTF8.GetBytes(t.H.Link.Config.WebhookSecret);
        // The header must be "sha256=" followed by the lowercase hex HMAC-SHA256 of the exact raw
        // body, keyed with the webhook secret.
        Assert.All(got, g => Assert.Equal("sha256=" + Convert.ToHexString(HMACSHA256.HashData(secret, Encoding.UTF8.GetBytes(g.raw))).ToLowerInvariant(), g.sig));
        // Deliveries arrive in order: the test packet with id "REC-TEST", then the kiosk session,
        // then the manual one recorded after the opt-in. The first manual recording never arrives.
        Assert.Equal(new[] { ("recording.test", "REC-TEST"), ("recording.completed", kiosk), ("recording.completed", manual2) },
            got.Select(g => (g.body["event"]!.ToString(), g.body["session"]!["id"]!.ToString())));
        Assert.Equal(kiosk, got.ElementAt(1).body["certificate"]!["id"]!.ToString());
        Assert.DoesNotContain(got, g => g.body["session"]!["id"]!.ToString() == manual);
    }
}
