/*
 * Runs an external recorder executable as a child process and talks to it one JSON object per
 * line: SendAsync writes each command to the process's stdin, and Read parses each stdout line and
 * passes it on through OnEvent. Ensure starts the process on first use and starts a new one on a
 * later send once the old one has exited, counting those restarts. ListAsync stores a completion
 * source in _list, and Read completes it when a "list" event arrives. _l guards the process
 * reference, and _w lets only one write onto stdin at a time.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;

namespace DALLELIA.Recorder;

/// <summary>
/// Bộ máy ghi hình gốc (engine/DALLELIA-Recorder-Engine.exe): lệnh JSON từng dòng vào stdin,
/// sự kiện JSON từng dòng từ stdout. Chạy khi dùng lần đầu; thoát thì báo "exited" và lệnh
/// sau khởi động lại (đếm Restarts).
/// </summary>
public sealed class ProcessEngine : IEngine
{
    private readonly string _exe;
    private readonly object _l = new();
    /// <summary>
    /// A single-slot semaphore, so two concurrent SendAsync calls never interleave their lines on
    /// the pipe.
    /// </summary>
    private readonly SemaphoreSlim _w = new(1, 1);
    private Process? _p;
    /// <summary>
    /// Only the latest ListAsync waiter is held here; a newer call replaces an older one.
    /// </summary>
    private TaskCompletionSource<JsonObject>? _list;

    public string Kind => "native";
    public bool Alive { get { lock (_l) return _p is { HasExited: false }; } }
    public int Restarts { get; private set; }
    public event Action<JsonObject>? OnEvent;

    public ProcessEngine(string exePath) => _exe = exePath;

    /// <summary>
    /// Returns the live process or starts one under _l. Only replacing an exited process counts as
    /// a restart, so the first start leaves Restarts at 0.
    /// </summary>
    private Process Ensure()
    {
        lock (_l)
        {
            if (_p is { HasExited: false }) return _p;
            if (_p != null) { Restarts++; _p.Dispose(); }
            var p = new Process
            {
                StartInfo = new ProcessStartInfo(_exe)
                {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardInput = true, RedirectStandardOutput = true,
                    StandardInputEncoding = new UTF8Encoding(false), StandardOutputEncoding = Encoding.UTF8,
                    WorkingDirectory = Path.GetDirectoryName(_exe) ?? ""
                },
                EnableRaisingEvents = true
            };
            // Empty stdout lines are skipped. Every other line is handed to Read on the
            // output-reading thread.
            p.OutputDataReceived += (_, e) => { if (e.Data is { Length: > 0 } l) Read(l); };
            // The process is not restarted here. The "exited" event only tells listeners; the next
            // SendAsync brings the engine back through Ensure.
            p.Exited += (_, _) => { Log.W("Bộ máy ghi hình đã thoát"); OnEvent?.Invoke(new JsonObject { ["ev"] = "exited" }); };
            p.Start();
            p.BeginOutputReadLine();
            _p = p;
            Log.W($"Khởi động bộ máy ghi hình {_exe} (lần khởi động lại: {Restarts})");
            return p;
        }
    }

    private void Read(string line)
    {
        JsonObject? e;
        // A line that is not JSON is logged and dropped. Valid JSON that is not an object, such as
        // an array, is dropped without logging.
        try { e = JsonNode.Parse(line) as JsonObject; } catch { Log.W("Bộ máy: " + line); return; }
        if (e == null) return;
        // A "list" event completes the pending ListAsync and is still forwarded to OnEvent.
        if (e["ev"]?.ToString() == "list") _list?.TrySetResult(e);
        OnEvent?.Invoke(e);
    }

    public async Task SendAsync(JsonObject cmd)
    {
        Process p;
        // A start failure is raised as a "failed" event before it is rethrown, so subscribers
        // learn of it as well as the caller.
        try { p = Ensure(); }
        catch (Exception e) { OnEvent?.Invoke(new JsonObject { ["ev"] = "failed", ["error"] = "Không chạy được bộ máy ghi hình: " + e.Message }); throw; }
        await _w.WaitAsync();
        try { await p.StandardInput.WriteLineAsync(cmd.ToJsonString()); await p.StandardInput.FlushAsync(); }
        finally { _w.Release(); }
    }

    public async Task<JsonObject> ListAsync()
    {
        // RunContinuationsAsynchronously keeps the awaiting caller from resuming on the stdout
        // thread that calls TrySetResult inside Read.
        var t = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The waiter is stored before the command is sent, so a fast reply cannot arrive while no
        // waiter is set.
        _list = t;
        await SendAsync(new JsonObject { ["cmd"] = "list" });
        // If no list arrives within 10 seconds, the TimeoutException is replaced with one carrying
        // a readable message.
        try { return await t.Task.WaitAsync(TimeSpan.FromSeconds(10)); }
        catch (TimeoutException) { throw new TimeoutException("Bộ máy ghi hình không trả danh sách nguồn (quá 10 giây)"); }
    }

    public void Kill()
    {
        // Kill(true) ends the whole process tree, and any failure is ignored. The Exited handler
        // then raises "exited".
        try { lock (_l) _p?.Kill(true); } catch { }
    }
}
