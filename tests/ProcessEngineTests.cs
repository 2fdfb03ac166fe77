using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace DALLELIA.Recorder.Tests;

public class ProcessEngineTests
{
    [Fact]
    public async Task Engine_lists_records_and_restarts_after_it_dies()
    {
        var exe = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "DALLELIA-Recorder-Engine.exe" : "DALLELIA-Recorder-Engine");
        var engine = new ProcessEngine(exe);
        var events = new ConcurrentQueue<JsonObject>();
        engine.OnEvent += events.Enqueue;
        var list = await engine.ListAsync();
        Assert.True(engine.Alive);
        Assert.NotEmpty(list["displays"]!.AsArray());

        var path = Path.Combine(TestHost.Temp(), "a.mp4");
        await engine.SendAsync(new JsonObject { ["cmd"] = "start", ["path"] = path, ["fps"] = 30 });
        await engine.SendAsync(new JsonObject { ["cmd"] = "stop" });
        await TestHost.Until(() => Task.FromResult(events.Any(e => e["ev"]?.ToString() == "complete")));
        Assert.True(File.Exists(path));

        engine.Kill();
        await TestHost.Until(() => Task.FromResult(events.Any(e => e["ev"]?.ToString() == "exited")));
        Assert.False(engine.Alive);
        await engine.ListAsync();
        Assert.Equal(1, engine.Restarts);
        engine.Kill();
    }

    [Fact]
    public async Task A_missing_engine_fails_the_session_instead_of_leaving_the_studio_busy()
    {
        var p = new Paths(TestHost.Temp());
        var st = new Settings { Output = TestHost.Temp(), MinFreeGb = 0 };
        var studio = new Studio(p, () => st, new AuditLog(p), new DeviceSigner(p), "PRC-TEST", new ProcessEngine(Path.Combine(p.Data, "missing-engine")));
        await Assert.ThrowsAnyAsync<Exception>(() => studio.StartAsync(new StartRequest("manual", "x", "", "", new JsonObject { ["type"] = "display", ["id"] = "1" }, "ui")));
        Assert.False(studio.Busy);
        Assert.Equal("failed", studio.Current!.Status);
    }
}
