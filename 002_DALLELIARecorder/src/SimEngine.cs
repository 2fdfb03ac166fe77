/*
 * Simulates a recording engine so the recorder's command and event protocol can run without real
 * capture hardware. ListAsync returns a fixed set of displays, windows and devices. A "start"
 * command launches ffmpeg to encode a generated test pattern or a looped still image, plus a tone,
 * into the requested path, and a timer raises frame events. A later "stop" shuts ffmpeg down and
 * raises completion; all events go out through OnEvent.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace DALLELIA.Recorder;

/// Deterministic, dependency-free engine: synthesises a test-card (or copies a user image)
/// into the target file via ffmpeg if present, emits the same protocol events.
public sealed class SimEngine : IEngine
{
    public string Kind => "simulation";
    public bool Alive => true;                                  // serves lists immediately
    public event Action<JsonObject>? OnEvent;

    /// <summary>
    /// Shared between SendAsync and the background tasks it starts; _t0 is set but not read here.
    /// </summary>
    Process? _ff; string? _path; long _frames; DateTime _t0; bool _paused;
    CancellationTokenSource? _tick;

    public Task<JsonObject> ListAsync() => Task.FromResult(new JsonObject
    {
        ["ev"] = "list",
        ["displays"] = new JsonArray(new JsonObject { ["id"] = @"\\.\DISPLAY1", ["name"] = "Màn hình 1 · 1920×1080 (chính)", ["w"] = 1920, ["h"] = 1080, ["main"] = true },
                                     new JsonObject { ["id"] = @"\\.\DISPLAY2", ["name"] = "Màn hình 2 · 1080×1920 (kiosk dọc)", ["w"] = 1080, ["h"] = 1920, ["main"] = false }),
        ["windows"] = new JsonArray(new JsonObject { ["id"] = "65844",  ["name"] = "BELRONIX Kiosk HCC",      ["pid"] = 4120 },
                                    new JsonObject { ["id"] = "132022", ["name"] = "DALLELIA-Identifier",       ["pid"] = 5332 },
                                    new JsonObject { ["id"] = "198610", ["name"] = "Bella – Microsoft Edge", ["pid"] = 7788 }),
        ["cameras"] = new JsonArray(new JsonObject { ["id"] = "cam0", ["name"] = "Logitech BRIO" }),
        ["mics"] = new JsonArray(new JsonObject { ["id"] = "mic0", ["name"] = "Micro mảng (Realtek)", ["default"] = true }),
        ["speakers"] = new JsonArray(new JsonObject { ["id"] = "spk0", ["name"] = "Loa (Realtek)", ["default"] = true }),
    });

    public Task SendAsync(JsonObject cmd)
    {
        switch (cmd["cmd"]?.ToString())
        {
            case "start":
                // The path is required; a missing "path" throws here before anything starts.
                _path = cmd["path"]!.ToString(); _frames = 0; _t0 = DateTime.UtcNow; _paused = false;
                int fps = cmd["fps"]?.GetValue<int>() ?? 30;
                try {
                    // test-card → short clip; DALLELIA_REC_SIM_IMAGE swaps in a still image.
                    var psi = new ProcessStartInfo("ffmpeg") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = true, CreateNoWindow = true };
                    var img = Environment.GetEnvironmentVariable("DALLELIA_REC_SIM_IMAGE");
                    // A set, existing image file is looped at the requested fps; otherwise
                    // ffmpeg's lavfi test source is generated at 1280x720.
                    string[] vsrc = img is { Length: > 0 } && File.Exists(img)
                        ? new[] { "-loop", "1", "-framerate", fps.ToString(), "-i", img }
                        : new[] { "-f", "lavfi", "-i", $"testsrc2=size=1280x720:rate={fps}" };
                    // -re paces input at real time. All three sources are endless, so -shortest
                    // never ends the run, and encoding continues until "q" or Kill.
                    foreach (var a in new[] { "-hide_banner", "-loglevel", "error", "-y", "-re" }
                        .Concat(vsrc)
                        .Concat(new[] { "-f", "lavfi", "-i", "sine=frequency=440:sample_rate=48000",
                               "-vf", "scale=1280:-2", "-c:v", "libx264", "-preset", "veryfast", "-pix_fmt", "yuv420p",
                               "-c:a", "aac", "-shortest", "-movflags", "+faststart", _path! })) psi.ArgumentList.Add(a);
                    // If ffmpeg is absent, Process.Start throws, _ff stays null, and the events
                    // below are still emitted.
                    _ff?.Dispose(); _ff = Process.Start(psi);
                } catch { _ff = null; }
                Emit(new JsonObject { ["ev"] = "status", ["status"] = "Recording" });
                _tick = new(); var ct = _tick.Token; _ = Task.Run(async () => {
                    // Each second adds fps to the count, so at 30 fps n runs 30, 60, 90. Paused
                    // seconds add nothing, and cancellation makes Task.Delay throw, which ends the
                    // loop.
                    while (!ct.IsCancellationRequested) { try { await Task.Delay(1000, ct); } catch { break; } if (!_paused) { _frames += fps; Emit(new JsonObject { ["ev"] = "frame", ["n"] = _frames }); } }
                });
                break;
            case "pause": _paused = true; Emit(new JsonObject { ["ev"] = "status", ["status"] = "Paused" }); break;
            case "resume": _paused = false; Emit(new JsonObject { ["ev"] = "status", ["status"] = "Recording" }); break;
            case "stop":
                _tick?.Cancel();
                Emit(new JsonObject { ["ev"] = "status", ["status"] = "Finishing" });
                _ = Task.Run(async () => {
                    if (_ff is { HasExited: false }) {
                        // "q" on stdin asks ffmpeg to finish cleanly so +faststart can rewrite the
                        // file's index.
                        try { await _ff.StandardInput.WriteAsync("q"); await _ff.StandardInput.FlushAsync(); } catch { }
                        // The ContinueWith swallows the TimeoutException from the 10-second limit,
                        // so completion is still reported.
                        await _ff.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(10)).ContinueWith(_ => { });
                    }
                    // If no output exists, for example without ffmpeg, a short text marker is
                    // written, so the path exists before "complete".
                    if (!File.Exists(_path!)) await File.WriteAllBytesAsync(_path!, System.Text.Encoding.UTF8.GetBytes("DALLELIA-REC-SIM " + DateTime.UtcNow.ToString("o")));
                    Emit(new JsonObject { ["ev"] = "status", ["status"] = "Idle" });
                    Emit(new JsonObject { ["ev"] = "complete", ["path"] = _path });
                });
                break;
            // Only echoes the requested path and writes no file.
            case "snapshot": Emit(new JsonObject { ["ev"] = "snapshot", ["path"] = cmd["path"]?.ToString() }); break;
        }
        return Task.CompletedTask;
    }

    void Emit(JsonObject o) => OnEvent?.Invoke(o);
    /// <summary>
    /// Kills ffmpeg and its child processes, ignoring errors such as an already exited process.
    /// </summary>
    public void Kill() { try { _ff?.Kill(true); } catch { } }
}
