/*
 * Runs ProcessEngine against the engine executable found beside the test assembly: list, record,
 * then kill and restart. A second test checks that a Studio whose engine cannot start, or fails on
 * the start or stop command, marks the session failed and is no longer busy.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

namespace DALLELIA.Recorder.Tests;

public class ProcessEngineTests
{
    [Fact]
    public async Task Engine_lists_records_and_restarts_after_it_dies()
    {
        // The executable has an .exe extension only on Windows.
        var exe = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "DALLELIA-Recorder-Engine.exe" : "DALLELIA-Recorder-Engine");
        var engine = new ProcessEngine(exe);
        var events = new ConcurrentQueue<JsonObject>();
        engine.OnEvent += events.Enqueue;
        // The first ListAsync starts the process.
        var list = await engine.ListAsync();
        Assert.True(engine.Alive);
        Assert.NotEmpty(list["displays"]!.AsArray());

        var path = Path.Combine(TestHost.Temp(), "a.mp4");
        await engine.SendAsync(new JsonObject { ["cmd"] = "start", ["path"] = path, ["fps"] = 30 });
        await engine.SendAsync(new JsonObject { ["cmd"] = "stop" });
        // "complete" arrives asynchronously after stop, so the test polls for it before checking
        // the file.
        await TestHost.Until(() => Task.FromResult(events.Any(e => e["ev"]?.ToString() == "complete")));
        Assert.True(File.Exists(path));

        // After a kill, "exited" is raised and Alive is false. The next ListAsync starts a new
        // process, which counts as one restart.
        engine.Kill();
        await TestHost.Until(() => Task.FromResult(events.Any(e => e["ev"]?.ToString() == "exited")));
        Assert.False(engine.Alive);
        await engine.ListAsync();
        Assert.Equal(1, engine.Restarts);
        engine.Kill();
    }

    [Fact]
    public async Task An_engine_that_cannot_start_or_take_a_command_fails_the_session_instead_of_leaving_the_studio_busy()
    {
        var p = new Paths(TestHost.Temp());
        var st = new Settings { Output = TestHost.Temp(), MinFreeGb = 0 };
        // Three failing engines: a path with no executable, so starting it throws, and two
        // BrokenEngines that throw on "start" and on "stop".
        foreach (var engine in new IEngine[] { new ProcessEngine(Path.Combine(p.Data, "missing-engine")), new BrokenEngine("start"), new BrokenEngine("stop") })
        {
            var studio = new Studio(p, () => st, new AuditLog(p), new DeviceSigner(p), "PRC-TEST", engine);
            await Assert.ThrowsAnyAsync<Exception>(async () =>
            {
                // StopAsync only runs if the start did not throw. Either way a throw is expected,
                // the studio must not stay busy and the session must read "failed".
                await studio.StartAsync(new StartRequest("manual", "x", "", "", new JsonObject { ["type"] = "display", ["id"] = "1" }, "ui"));
                await studio.StopAsync();
            });
            Assert.False(studio.Busy);
            Assert.Equal("failed", studio.Current!.Status);
        }
    }

    /// <summary>An engine whose command pipe breaks at one command: that command throws.</summary>
    private sealed class BrokenEngine(string at) : IEngine
    {
        public string Kind => "broken";
        public bool Alive => false;
        public event Action<JsonObject>? OnEvent { add { } remove { } }
        public Task<JsonObject> ListAsync() => throw new IOException("Broken pipe");
        /// <summary>
        /// The throw happens at the call itself rather than inside a returned Task.
        /// </summary>
        public Task SendAsync(JsonObject cmd) => cmd["cmd"]?.ToString() == at ? throw new IOException("Broken pipe") : Task.CompletedTask;
        public void Kill() { }
    }
}
