/*
 * Drives the recorder's local HTTP API end to end through a TestHost started for each test and
 * disposed by await using. The tests cover the info summary, settings cleaning and the refusal to
 * change settings while recording, the session lifecycle, the recordings library with tamper
 * detection and deletion, the audit chain, licence activation, kiosk purge and the Host and token
 * guard.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;

namespace DALLELIA.Recorder.Tests;

public class HostApiTests
{
    [Fact]
    public async Task Overview_reports_device_engine_licence_and_audit()
    {
        await using var t = await TestHost.Start();
        // A fresh host reports the simulation engine and no valid licence. Its audit log holds one
        // entry and first_bad is null, meaning the chain is unbroken.
        var i = await t.Get("/api/app/info");
        Assert.Equal(t.H.DeviceId, i["device"]!.ToString());
        Assert.Equal(t.H.Signer.KeyId, i["key"]!.ToString());
        Assert.Equal("simulation", i["engine"]!["kind"]!.ToString());
        Assert.Equal(t.Output, i["output"]!.ToString());
        Assert.False(i["license"]!["valid"]!.GetValue<bool>());
        Assert.Equal(1, i["audit"]!["entries"]!.GetValue<int>());
        Assert.Null(i["audit"]!["first_bad"]);
        Assert.True(i["settings"]!["simulation"]!.GetValue<bool>());
    }

    [Fact]
    public async Task Settings_are_cleaned_saved_audited_and_refused_while_recording()
    {
        await using var t = await TestHost.Start();
        var studio = t.H.Studio;
        // Every posted value is out of range, yet the answer is 200 because the settings are
        // cleaned rather than refused. The reloaded file shows fps 60, quality "high", the default
        // output folder and kiosk_keep_days 0.
        using (var r = await t.Settings(new JsonObject { ["simulation"] = true, ["fps"] = 1000, ["quality"] = "ultra", ["output"] = " ", ["kiosk_keep_days"] = -3 }))
            Assert.Equal(HttpStatusCode.OK, r.StatusCode);
        var saved = Settings.Load(t.H.P);
        Assert.Equal((60, "high", Paths.DefaultOutput(), 0), (saved.Fps, saved.Quality, saved.Output, saved.KioskKeepDays));
        // Saving with simulation unchanged keeps the same Studio. Switching simulation off, just
        // below, replaces it.
        Assert.Same(studio, t.H.Studio);
        Assert.Equal("settings", t.H.Audit.Recent(1)[0]["ev"]!.ToString());

        await t.Settings(new JsonObject { ["simulation"] = false });
        Assert.NotSame(studio, t.H.Studio);
        await t.Settings(new JsonObject { ["simulation"] = true });
        await t.Post("/api/app/record/start", new { title = "x" });
        // While a session is recording, a settings change is answered 409 and fps stays at its
        // default of 30.
        using (var r = await t.Settings(new JsonObject { ["simulation"] = true, ["fps"] = 20 }))
            Assert.Equal(HttpStatusCode.Conflict, r.StatusCode);
        Assert.Equal(30, t.H.Settings.Fps);
        await t.Post("/api/app/record/stop");
    }

    [Fact]
    public async Task Sources_list_displays_and_windows()
    {
        await using var t = await TestHost.Start();
        var s = await t.Get("/api/app/sources");
        Assert.Contains(s["displays"]!.AsArray(), d => d!["main"]!.GetValue<bool>());
        Assert.NotEmpty(s["windows"]!.AsArray());
    }

    [Fact]
    public async Task Pause_resume_marker_and_a_second_start_follow_the_session()
    {
        await using var t = await TestHost.Start();
        // The request asks for kind "other", a padded title and a rect with x = -5. The response
        // shows kind "manual", the trimmed title "Phiên" and the rect clamped to [0,0,800,600].
        var (_, s) = await t.Post("/api/app/record/start", new { kind = "other", title = "  Phiên  ", source = new { type = "window", id = "65844", rect = new[] { -5, 0, 800, 600 } } });
        Assert.Equal(("manual", "Phiên"), (s!["kind"]!.ToString(), s["title"]!.ToString()));
        Assert.Equal("[0,0,800,600]", s["source"]!["rect"]!.ToJsonString());
        Assert.Equal("paused", (await t.Post("/api/app/record/pause")).body!["status"]!.ToString());
        Assert.Equal("recording", (await t.Post("/api/app/record/resume")).body!["status"]!.ToString());
        // A blank marker label is replaced with "Mốc".
        Assert.Equal("Mốc", (await t.Post("/api/app/record/marker", new { label = " " })).body!["label"]!.ToString());
        // Any second start while a session runs is answered 409, whatever its title or source
        // type.
        Assert.Equal(HttpStatusCode.Conflict, (await t.Post("/api/app/record/start", new { title = "y" })).code);
        Assert.Equal(HttpStatusCode.Conflict, (await t.Post("/api/app/record/start", new { source = new { type = "file", id = "a" } })).code);
        await t.Post("/api/app/record/stop");
        // Stop finishes asynchronously, so the test polls the state until it reads "done". After
        // that a marker is answered 409, and the session keeps its single marker.
        await TestHost.Until(async () => (await t.Get("/api/app/record/state"))["session"]!["status"]!.ToString() == "done");
        Assert.Equal(HttpStatusCode.Conflict, (await t.Post("/api/app/record/marker", new { label = "muộn" })).code);
        Assert.Single((await t.Get("/api/app/record/state"))["session"]!["markers"]!.AsArray());
    }

    [Fact]
    public async Task Library_serves_video_and_certificate_detects_changes_and_deletes()
    {
        await using var t = await TestHost.Start();
        var id = await t.Record();
        // The token travels only in the ui query string, and a client with no default headers is
        // enough. Range 0-3 is inclusive, so the answer is 206 with 4 bytes.
        var req = new HttpRequestMessage(HttpMethod.Get, $"/api/app/recordings/{id}/video?ui={t.Token}");
        req.Headers.Range = new RangeHeaderValue(0, 3);
        using var plain = new HttpClient { BaseAddress = t.C.BaseAddress };
        using (var r = await plain.SendAsync(req))
        {
            Assert.Equal(HttpStatusCode.PartialContent, r.StatusCode);
            Assert.Equal(4, (await r.Content.ReadAsByteArrayAsync()).Length);
        }
        using (var r = await t.C.GetAsync($"/api/app/recordings/{id}/certificate"))
        {
            Assert.Equal(id + ".dallelia.json", r.Content.Headers.ContentDisposition!.FileName);
            Assert.Equal(id, JsonNode.Parse(await r.Content.ReadAsStringAsync())!["id"]!.ToString());
        }
        Assert.Equal(HttpStatusCode.NotFound, (await t.C.GetAsync("/api/app/recordings/REC-NONE/video")).StatusCode);
        Assert.False((await t.Post($"/api/app/recordings/{id}/reveal")).body!["ok"]!.GetValue<bool>());
        Assert.Equal(t.Output, (await t.Post("/api/app/output/open")).body!["output"]!.ToString());

        var video = Directory.GetFiles(t.Output, "*.mp4", SearchOption.AllDirectories).Single();
        // Appending one byte changes the file's hash, so verify reports the video as changed.
        File.AppendAllText(video, "x");
        var v = (await t.Post($"/api/app/recordings/{id}/verify")).body!;
        Assert.Equal((false, "Video đã bị thay đổi sau khi quay"), (v["ok"]!.GetValue<bool>(), v["reason"]!.ToString()));
        // Second tamper: the manifest gets the new hash and is re-signed by another device's key,
        // which is also written into the manifest. Verify must still report an invalid signature,
        // even though the new signature matches the key now embedded in the manifest.
        var man = JsonNode.Parse(File.ReadAllText(Studio.ManifestPath(video)))!.AsObject();
        var other = new DeviceSigner(new Paths(TestHost.Temp()));
        man["video"]!["sha256"] = await DeviceSigner.FileSha256(video);
        man["device"]!["public_key"] = other.PublicKey;
        man["sig"] = other.Sign(DeviceSigner.Message(man));
        File.WriteAllText(Studio.ManifestPath(video), man.ToJsonString());
        v = (await t.Post($"/api/app/recordings/{id}/verify")).body!;
        Assert.Equal((false, "Chữ ký chứng nhận không hợp lệ"), (v["ok"]!.GetValue<bool>(), v["reason"]!.ToString()));

        // Delete removes both the video and its manifest, empties the list and is audited. A
        // second delete of the same id is 404.
        Assert.Equal(HttpStatusCode.OK, (await t.Send(HttpMethod.Delete, $"/api/app/recordings/{id}")).code);
        Assert.False(File.Exists(video) || File.Exists(Studio.ManifestPath(video)));
        Assert.Empty((await t.Get("/api/app/recordings"))["items"]!.AsArray());
        Assert.Equal("delete", t.H.Audit.Recent(1)[0]["ev"]!.ToString());
        Assert.Equal(HttpStatusCode.NotFound, (await t.Send(HttpMethod.Delete, $"/api/app/recordings/{id}")).code);
    }

    [Fact]
    public async Task Audit_chain_holds_vietnamese_rows_and_reports_the_first_changed_row()
    {
        await using var t = await TestHost.Start();
        await t.Record("Ghi hình quầy số 3 – hồ sơ đất đai");
        var v = await t.Get("/api/app/audit");
        var n = v["verify"]!["entries"]!.GetValue<int>();
        // After one recording the chain holds three valid entries, the one a fresh host starts
        // with plus two more, and no bad row.
        Assert.Equal((3, null), (n, v["verify"]!["firstBad"]?.ToString()));

        // Editing the title in the second row breaks the chain there. Entries then counts only the
        // one row before it, and firstBad names the changed row by its "at" value.
        var lines = File.ReadAllLines(t.H.P.Audit);
        var row = JsonNode.Parse(lines[1])!;
        row["data"]!["title"] = "Đã sửa";
        lines[1] = row.ToJsonString();
        File.WriteAllLines(t.H.P.Audit, lines);
        v = await t.Get("/api/app/audit");
        Assert.Equal((1, row["at"]!.ToString()), (v["verify"]!["entries"]!.GetValue<int>(), v["verify"]!["firstBad"]!.ToString()));
    }

    [Fact]
    public async Task Activating_a_malformed_token_answers_400_and_the_licence_stays_invalid()
    {
        await using var t = await TestHost.Start();
        // "PNRC-1234" does not have the full PNRC-XXXX-XXXX-XXXX-XXXX-XXXX form, so the answer is
        // 400 and the licence stays invalid.
        var (code, body) = await t.Post("/api/app/license/activate", new { code = "PNRC-1234" });
        Assert.Equal(HttpStatusCode.BadRequest, code);
        Assert.StartsWith("Mã token không đúng dạng PNRC-XXXX-XXXX-XXXX-XXXX-XXXX", body!["error"]!.ToString());
        Assert.False((await t.Get("/api/app/license"))["valid"]!.GetValue<bool>());
    }

    [Fact]
    public async Task Purge_deletes_only_kiosk_recordings_older_than_the_keep_days()
    {
        await using var t = await TestHost.Start();
        await t.Settings(new JsonObject { ["simulation"] = true, ["kiosk_keep_days"] = 30 });
        // Both timestamps use the round-trip format with offset. The old one is 31 days back, one
        // day past the 30-day keep setting.
        var old = DateTimeOffset.Now.AddDays(-31).ToString("yyyy-MM-ddTHH:mm:ss.fffzzz");
        var now = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz");
        foreach (var (id, kind, started) in new[] { ("REC-OLD-K", "kiosk", old), ("REC-OLD-M", "manual", old), ("REC-NEW-K", "kiosk", now) })
        {
            var path = Path.Combine(t.Output, id + ".mp4");
            File.WriteAllText(path, id);
            // Index rows are appended directly as JSON lines, without recording anything.
            File.AppendAllText(t.H.P.Index, new JsonObject { ["id"] = id, ["kind"] = kind, ["started"] = started, ["path"] = path, ["sha256"] = "0" }.ToJsonString() + "\n");
        }
        // Only the kiosk recording older than 30 days is purged. The equally old manual one and
        // the new kiosk one stay, listed newest first.
        Assert.Equal(1, t.H.Studio.Purge());
        Assert.False(File.Exists(Path.Combine(t.Output, "REC-OLD-K.mp4")));
        var left = (await t.Get("/api/app/recordings"))["items"]!.AsArray().Select(e => e!["id"]!.ToString());
        Assert.Equal(new[] { "REC-NEW-K", "REC-OLD-M" }, left);
    }

    [Fact]
    public async Task Guard_refuses_a_foreign_host_and_api_calls_without_the_token()
    {
        await using var t = await TestHost.Start(simulation: false);
        using var plain = new HttpClient { BaseAddress = t.C.BaseAddress };
        var req = new HttpRequestMessage(HttpMethod.Get, "/");
        // A request with a foreign Host header gets 421. API calls with no token or a wrong token
        // get 401, and the right token in the query string gets 200.
        req.Headers.Host = "rebind.example";
        Assert.Equal(HttpStatusCode.MisdirectedRequest, (await plain.SendAsync(req)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await plain.GetAsync("/api/app/info")).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await plain.GetAsync("/api/app/info?ui=00")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await plain.GetAsync("/api/app/info?ui=" + t.Token)).StatusCode);
    }
}
