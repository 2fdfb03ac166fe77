/*
 * Runs one recording session at a time through an external engine and turns each finished
 * recording into a hashed, signed manifest plus a library entry. StartAsync builds the output path
 * and Session under the lock, sends the start command and launches a watchdog that polls every
 * five seconds. Engine events arrive in Handle, which moves Session.Status through starting,
 * recording, paused and finishing, and on "complete" or a failure hands the session to Finalize.
 * Finalize hashes the video, signs a manifest linked to the audit log's last hash, writes it
 * beside the video and appends one JSON line to the index file. The index is only appended to:
 * List, Entry and Delete read it back, where a later line for an id replaces an earlier one and a
 * deleted marker removes it.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace DALLELIA.Recorder;

// Điều phối phiên quay. Đường đi của một phiên:
//   Start → engine quay MP4 vào <thư mục lưu>/<loại>/<tháng>/ → Stop/hết giờ/ổ đầy →
//   thumbnail → tóm tắt SHA-256 → ký manifest (khoá của thiết bị) → ghi vào thư viện
//   → báo sự kiện → gọi OnFinished.
public sealed class Studio
{
    private readonly Paths _p;
    /// <summary>
    /// Called each time settings are needed, so StartAsync, Finalize and Purge each see the
    /// settings of that moment, while the watchdog keeps the copy taken at start.
    /// </summary>
    private readonly Func<Settings> _s;
    private readonly AuditLog _audit;
    private readonly DeviceSigner _sig;
    private readonly string _device;
    /// <summary>
    /// Guards the busy check and Current assignment in StartAsync together with every read and
    /// append of the index file.
    /// </summary>
    private readonly object _l = new();
    /// <summary>
    /// Watchdog of the latest session; replaced on each start and cancelled by Fail and Finalize.
    /// </summary>
    private CancellationTokenSource? _guard;

    public IEngine Engine { get; }
    public Session? Current { get; private set; }
    public Func<string?>? LicenseCode { get; set; }                  // định danh bản/máy để đóng dấu vào chứng nhận
    public event Action<string, JsonObject>? OnPulse;                // vd "start", "status", "stop", "done", "marker"
    public Action<Session>? OnFinished { get; set; }

    public Studio(Paths p, Func<Settings> s, AuditLog audit, DeviceSigner sig, string device, IEngine engine)
    {
        _p = p;
        _s = s;
        _audit = audit;
        _sig = sig;
        _device = device;
        Engine = engine;
        Engine.OnEvent += Handle;
    }

    /// <summary>
    /// "finishing" counts as busy, so a new start is refused until Finalize or Fail has moved the
    /// session on.
    /// </summary>
    public bool Busy => Current is { Status: "starting" or "recording" or "paused" or "finishing" };

    // ============================================================ địa chỉ tệp

    public static double FreeGb(string dir)
    {
        // Free space in GiB on the drive holding dir, e.g. 5368709120 bytes gives 5.0; any error
        // returns 9999 so the space checks pass instead of failing.
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir))!).AvailableFreeSpace / 1073741824.0; }
        catch { return 9999; }
    }

    private static string Slug(string s)
    {
        // Replaces each run of characters not allowed in Windows file names, plus control
        // characters, with a space; e.g. "  Họp: tổ/1.. " becomes "Họp tổ 1" after the collapse,
        // trim and TrimEnd below.
        s = Regex.Replace(s.Normalize(NormalizationForm.FormC), "[\\\\/:*?\"<>|\\x00-\\x1f]+", " ");
        s = Regex.Replace(s, "\\s+", " ").Trim().TrimEnd('.');
        // Trimmed again because the 60-character cut can end on a space.
        return s.Length <= 60 ? s : s[..60].Trim();
    }

    // ============================================================ Start/Stop

    public async Task<Session> StartAsync(StartRequest r)
    {
        Session ses;
        var st = _s();
        // Busy check, space check and setting Current happen under one lock, so two concurrent
        // starts cannot both pass.
        lock (_l)
        {
            if (Busy) throw new InvalidOperationException("Đang có phiên quay " + Current!.Id + " – dừng phiên đó trước");
            if (FreeGb(st.Output) < st.MinFreeGb) throw new InvalidOperationException($"Ổ lưu còn dưới {st.MinFreeGb} GB – giải phóng dung lượng hoặc đổi thư mục lưu");
            var day = DateTimeOffset.Now;
            // Two random bytes add four hex digits, so starts within the same second still get
            // distinct ids.
            var id = $"REC-{day:yyMMdd-HHmmss}-{Convert.ToHexString(RandomNumberGenerator.GetBytes(2))}";
            // Folder is <Output>/Kiosk or <Output>/Ghi hinh, then a year-month subfolder;
            // CreateDirectory returns the existing folder if present.
            var dir = Directory.CreateDirectory(Path.Combine(st.Output,
                (r.Kind == "kiosk" ? "Kiosk" : "Ghi hinh"), day.ToString("yyyy-MM"))).FullName;
            // A title that slugs to nothing falls back to a kind-specific name, which also becomes
            // the session title when the request title is blank.
            var slug = Slug(r.Title); var name = slug is { Length: > 0 } ? slug : r.Kind == "kiosk" ? "Phien kiosk" : "Ghi hinh";
            var path = Path.Combine(dir, day.ToString("yyyyMMdd-HHmmss") + " " + name + ".mp4");
            ses = new Session
            {
                Id = id, Kind = r.Kind, Title = r.Title.Trim().Length > 0 ? r.Title.Trim() : name,
                Reference = r.Reference, Station = r.Station, Caller = r.Caller, Source = r.Source, Path = path
            };
            // Current is set before the start command goes out, so engine events raised during
            // Send already find this session.
            Current = ses;
        }

        // Badge lines are app name, the unit name or the device id when no unit is set, and the
        // session id; sent only when Badge is on.
        var badgeLines = new JsonArray { AppInfo.Name, string.IsNullOrWhiteSpace(st.DonVi) ? _device : st.DonVi, ses.Id };
        // If sending fails, Send fails the session and rethrows, so the audit entry, pulse and
        // watchdog below are skipped and the caller gets the exception.
        await Send(ses, new JsonObject
        {
            ["cmd"] = "start", ["id"] = ses.Id, ["path"] = ses.Path, ["source"] = ses.Source.DeepClone(),
            ["fps"] = st.Fps, ["quality"] = st.Quality, ["hw"] = st.Hardware, ["h265"] = st.H265,
            ["sys"] = st.SystemAudio, ["mic"] = st.Mic, ["camera"] = ses.Kind == "kiosk" ? null : st.Camera,
            ["corner"] = st.CameraCorner, ["cursor"] = st.Cursor, ["clicks"] = st.Clicks && ses.Kind != "kiosk",
            ["badge"] = st.Badge ? badgeLines : null,
            ["thumb"] = Path.ChangeExtension(ses.Path, ".jpg")
        });
        _audit.Append("start", new JsonObject
        {
            ["id"] = ses.Id, ["kind"] = ses.Kind, ["title"] = ses.Title, ["reference"] = ses.Reference,
            ["station"] = ses.Station, ["caller"] = ses.Caller, ["source"] = ses.Source.DeepClone()
        });
        Log.W($"Bắt đầu quay {ses.Id} ({ses.Kind}) · {ses.Title} → {ses.Path}");
        Pulse("start", ses.View());

        // Cancelling first stops any watchdog still polling for an earlier session.
        _guard?.Cancel(); _guard = new CancellationTokenSource(); var ct = _guard.Token;
        // The request can only shorten the limit: MaxMinutes 30 with a setting of 120 gives 30,
        // while null, 0 or a negative value gives 120.
        var max = TimeSpan.FromMinutes(r.MaxMinutes is int mm and > 0 ? Math.Min(mm, st.MaxMinutes) : st.MaxMinutes);
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                try { await Task.Delay(5000, ct); } catch { break; }
                // Ends once another session has replaced this one or it has left the busy states.
                if (!ReferenceEquals(Current, ses) || !Busy) break;
                // A session still "starting" after 20 seconds means the engine never reported
                // Recording; with 5-second polling this is noticed up to about 25 seconds in.
                if (ses.Status == "starting" && (DateTimeOffset.Now - ses.Started).TotalSeconds > 20)
                { Fail(ses, "Bộ máy ghi hình không bắt đầu được (quá 20 giây)"); break; }
                if (ses.Elapsed >= max.TotalSeconds)
                { await StopAsync($"Đạt giới hạn {max.TotalMinutes:0} phút"); break; }
                // Threshold while recording is half of MinFreeGb but at least 1 GB: MinFreeGb 5
                // gives 2.5, MinFreeGb 1 gives 1.
                if (FreeGb(Path.GetDirectoryName(ses.Path)!) < Math.Max(1, st.MinFreeGb / 2.0))
                { await StopAsync("Ổ lưu sắp đầy – dừng an toàn"); break; }
            }
        });
        return ses;
    }

    /// <summary>
    /// Pause and resume only send the command; the status changes when the engine's "status" event
    /// reaches Handle.
    /// </summary>
    public async Task PauseAsync() { if (Current is { Status: "recording" }) await Engine.SendAsync(new JsonObject { ["cmd"] = "pause" }); }
    public async Task ResumeAsync() { if (Current is { Status: "paused" }) await Engine.SendAsync(new JsonObject { ["cmd"] = "resume" }); }

    public async Task<Session?> StopAsync(string? reason = null)
    {
        var s = Current;
        // Returns the session untouched when nothing is active or it is already finishing, so
        // repeated stops send one stop command.
        if (s is null || !Busy || s.Status == "finishing") return s;
        s.StopReason = reason;
        // Closes an open pause interval so PausedTotal counts pauses up to the stop.
        if (s.PausedAt is { } pa) { s.PausedTotal += DateTime.UtcNow - pa; s.PausedAt = null; }
        // Status becomes "finishing" before the command; the engine's later "complete" event
        // starts Finalize.
        s.Ended = DateTimeOffset.Now; s.Status = "finishing";
        await Send(s, new JsonObject { ["cmd"] = "stop" });
        Log.W("Dừng quay " + s.Id + (reason is null ? "" : " · " + reason));
        Pulse("stop", s.View());
        return s;
    }

    // A command the engine can't take fails the session, so it doesn't stay busy.
    private async Task Send(Session s, JsonObject cmd)
    {
        try { await Engine.SendAsync(cmd); }
        catch (Exception ex) { if (Busy) Fail(s, "Không gửi được lệnh tới bộ máy ghi hình: " + ex.Message); throw; }
    }

    // ============================================================ mốc & sự kiện từ engine

    public JsonObject Marker(string label)
    {
        var s = Busy ? Current! : throw new InvalidOperationException("Không có phiên quay");
        // Caps each session at 500 markers.
        if (s.Markers.Count >= 500) throw new InvalidOperationException("Quá nhiều mốc trong một phiên");
        // t is elapsed seconds rounded to one decimal and the label keeps at most 120 characters;
        // the pulse gets a clone because a JsonNode can have only one parent.
        var m = new JsonObject { ["t"] = Math.Round(s.Elapsed, 1), ["label"] = label.Length > 120 ? label[..120] : label, ["at"] = DateTimeOffset.Now.ToString("HH:mm:ss") };
        s.Markers.Add(m);
        Pulse("marker", new JsonObject { ["id"] = s.Id, ["marker"] = m.DeepClone() });
        return m;
    }

    /// <summary>
    /// Acts on whatever session is Current when the engine raises the event.
    /// </summary>
    private void Handle(JsonObject e)
    {
        var s = Current;
        switch (e["ev"]?.ToString())
        {
            case "status" when s is not null:
                var st = e["status"]?.ToString();
                // "Recording" after a pause closes the pause interval; "Paused" is only taken from
                // "recording" and starts a new interval.
                if (st == "Recording")
                {
                    if (s.PausedAt is { } pa) { s.PausedTotal += DateTime.UtcNow - pa; s.PausedAt = null; }
                    if (s.Status is "starting" or "paused") s.Status = "recording";
                }
                else if (st == "Paused" && s.Status == "recording") { s.Status = "paused"; s.PausedAt = DateTime.UtcNow; }
                Pulse("status", s.View());
                break;
            case "frame" when s is not null:
                // Keeps the previous count when the event carries no "n".
                s.Frames = e["n"]?.GetValue<long>() ?? s.Frames;
                break;
            // "failed" and "exited" are ignored once the session is no longer busy, e.g. after it
            // is done.
            case "failed" when s is not null && Busy:
                Fail(s, e["error"]?.ToString() ?? "Lỗi ghi hình");
                break;
            case "exited" when s is not null && Busy:
                Fail(s, "Bộ máy ghi hình dừng đột ngột");
                break;
            // Also accepted from "recording" or "paused", when the engine finishes without a stop;
            // Ended is filled in if StopAsync did not set it.
            case "complete" when s is not null && s.Status is "finishing" or "recording" or "paused":
                s.Ended ??= DateTimeOffset.Now;
                _ = Task.Run(() => Finalize(s));
                break;
        }
    }

    /// <summary>
    /// Cancels the watchdog and records the failure; a non-empty video is still packaged as partial
    /// and keeps status "failed", otherwise Done completes at once.
    /// </summary>
    private void Fail(Session s, string err)
    {
        _guard?.Cancel();
        s.Status = "failed"; s.Error = err; s.Ended ??= DateTimeOffset.Now;
        _audit.Append("failed", new JsonObject { ["id"] = s.Id, ["error"] = err });
        Log.W("Phiên " + s.Id + " lỗi: " + err);
        Pulse("failed", s.View());
        // Vẫn cố đóng gói tệp dở (nếu có) để không mất hẳn đoạn đã quay
        if (File.Exists(s.Path) && new FileInfo(s.Path).Length > 0) _ = Task.Run(() => Finalize(s, partial: true));
        else s.Done.TrySetResult(s.View());
    }

    // ============================================================ đóng gói chứng nhận

    private async Task Finalize(Session s, bool partial = false)
    {
        // Done is completed in the finally block on every path, with the session's final view.
        try
        {
            _guard?.Cancel();
            // Chờ tệp quay xuất hiện (tối đa khoảng 10 giây)
            for (var i = 0; i < 40 && !File.Exists(s.Path); i++) await Task.Delay(250);
            // Up to 40 polls of 250 ms before giving up.
            if (!File.Exists(s.Path)) throw new FileNotFoundException("Không thấy tệp quay sau khi dừng", s.Path);
            var thumb = Path.ChangeExtension(s.Path, ".jpg");
            // Only the SimEngine path makes a thumbnail here; the other engine was given the
            // thumbnail path in the start command.
            if (!File.Exists(thumb) && Engine is SimEngine) MakeThumb(s.Path, thumb);
            var fi = new FileInfo(s.Path);
            var sha = await DeviceSigner.FileSha256(s.Path);
            var st = _s();
            // chain_prev takes the audit log's last hash before this session's "done" entry is
            // appended below.
            var man = new JsonObject
            {
                ["format"] = "DALLELIA-REC/1",
                ["id"] = s.Id, ["app"] = $"{AppInfo.Name} {AppInfo.Version}+{AppInfo.Build}", ["kind"] = s.Kind,
                ["title"] = s.Title, ["reference"] = s.Reference, ["station"] = s.Station, ["caller"] = s.Caller,
                ["don_vi"] = st.DonVi,
                ["device"] = new JsonObject { ["id"] = _device, ["key_id"] = _sig.KeyId, ["public_key"] = _sig.PublicKey, ["license"] = LicenseCode?.Invoke() },
                ["started"] = s.Started.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz"), ["ended"] = s.Ended!.Value.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz"),
                ["duration_s"] = Math.Round(s.Elapsed, 1), ["paused_s"] = Math.Round(s.PausedTotal.TotalSeconds, 1),
                ["video"] = new JsonObject { ["file"] = fi.Name, ["size"] = fi.Length, ["sha256"] = sha, ["codec"] = st.H265 ? "H.265" : "H.264", ["fps"] = st.Fps },
                ["source"] = s.Source.DeepClone(), ["markers"] = s.Markers.DeepClone(),
                ["stop_reason"] = s.StopReason, ["partial"] = partial, ["chain_prev"] = _audit.LastHash()
            };
            // The signature covers the manifest as built so far and is then stored under "sig".
            man["sig"] = _sig.Sign(DeviceSigner.Message(man));
            var mpath = ManifestPath(s.Path);
            await File.WriteAllTextAsync(mpath, man.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
            s.Manifest = man;

            // Index line; started and duration are cloned from the manifest so both records agree.
            var item = new JsonObject
            {
                ["id"] = s.Id, ["kind"] = s.Kind, ["title"] = s.Title, ["reference"] = s.Reference, ["station"] = s.Station,
                ["started"] = man["started"]!.DeepClone(), ["duration_s"] = man["duration_s"]!.DeepClone(), ["size"] = fi.Length,
                ["sha256"] = sha, ["path"] = s.Path, ["thumb"] = File.Exists(thumb) ? thumb : null,
                ["markers"] = s.Markers.Count, ["partial"] = partial
            };
            // One JSON object per line, appended under the lock shared with List, Entry and
            // Delete.
            lock (_l) File.AppendAllText(_p.Index, item.ToJsonString() + "\n");
            _audit.Append("done", new JsonObject { ["id"] = s.Id, ["sha256"] = sha, ["size"] = fi.Length, ["duration_s"] = man["duration_s"]!.DeepClone(), ["manifest_sig"] = man["sig"]!.DeepClone(), ["partial"] = partial });
            // A partial package leaves the status at "failed".
            if (!partial) s.Status = "done";
            Log.W($"Hoàn tất {s.Id} · {fi.Length / 1048576.0:0.0} MB · SHA-256 {sha[..16]}…");
            Pulse("done", s.View());
            // Reached only when packaging succeeded; the catch below marks the session failed and
            // skips OnFinished.
            OnFinished?.Invoke(s);
        }
        catch (Exception ex)
        {
            s.Status = "failed"; s.Error = ex.Message;
            Log.W("Lập chứng nhận " + s.Id + " lỗi: " + ex.Message);
            Pulse("failed", s.View());
        }
        finally { s.Done.TrySetResult(s.View()); }
    }

    private static void MakeThumb(string video, string thumb)
    {
        try
        {
            // Runs ffmpeg from the PATH, taking one frame at one second scaled to width 480 with
            // an even height.
            var psi = new ProcessStartInfo("ffmpeg") { UseShellExecute = false, RedirectStandardError = true, CreateNoWindow = true };
            foreach (var a in new[] { "-hide_banner", "-loglevel", "error", "-y", "-ss", "1", "-i", video, "-frames:v", "1", "-vf", "scale=480:-2", thumb }) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            // Waits at most 10 seconds for ffmpeg to exit.
            p?.WaitForExit(10000);
        }
        catch { /* thumbnail chỉ để xem nhanh trong thư viện — không cần cho chứng nhận */ }
    }

    /// <summary>
    /// e.g. "a.mp4" gives "a.dallelia.json".
    /// </summary>
    public static string ManifestPath(string video) => Path.ChangeExtension(video, ".dallelia.json");

    // ============================================================ thư viện & xác minh

    public List<JsonObject> List(int limit = 500)
    {
        lock (_l)
        {
            if (!File.Exists(_p.Index)) return new();
            // Bản ghi sau thắng bản ghi trước (mục bản xoá bắt đầu bằng {"id":...,"deleted":true})
            var live = new Dictionary<string, JsonObject>();       // giữ thứ tự quay lại
            foreach (var line in File.ReadLines(_p.Index))
            {
                // Skips blank and near-blank lines.
                if (line.Length < 3) continue;
                var o = (JsonObject)JsonNode.Parse(line)!;
                var id = o["id"]!.ToString();
                if (o["deleted"]?.GetValue<bool>() ?? false) live.Remove(id); else live[id] = o;
            }
            // Newest first, up to limit, as copies in which path and thumb are replaced by exists
            // and has_thumb flags.
            return live.Values.Reverse().Take(limit).Select(o => { var c = (JsonObject)o.DeepClone(); c["exists"] = File.Exists(o["path"]!.ToString()); c.Remove("path"); c["has_thumb"] = o["thumb"] is not null && File.Exists(o["thumb"]!.ToString()); c.Remove("thumb"); return c; }).ToList();
        }
    }

    public JsonObject? Entry(string id)
    {
        lock (_l)
        {
            if (!File.Exists(_p.Index)) return null;
            // Lines containing the quoted id are parsed and their id compared exactly; the last
            // matching line wins, so a later deleted marker yields null.
            JsonObject? found = null;
            foreach (var line in File.ReadLines(_p.Index))
                if (line.Contains("\"" + id + "\"")) { var o = (JsonObject)JsonNode.Parse(line)!; if (o["id"]?.ToString() == id) found = (o["deleted"]?.GetValue<bool>() ?? false) ? null : o; }
            return found;
        }
    }

    public async Task<JsonObject> Verify(string videoPath)
    {
        var mpath = ManifestPath(videoPath);
        // Reports a missing video or manifest before any hashing.
        if (!File.Exists(videoPath)) return new JsonObject { ["ok"] = false, ["reason"] = "Không còn tệp video" };
        if (!File.Exists(mpath)) return new JsonObject { ["ok"] = false, ["reason"] = "Thiếu tệp chứng nhận .dallelia.json" };
        var man = (JsonObject)JsonNode.Parse(await File.ReadAllTextAsync(mpath))!;
        var sha = await DeviceSigner.FileSha256(videoPath);
        // A manifest without a video hash compares unequal, so sha_ok is false.
        var shaOk = sha == man["video"]?["sha256"]?.ToString();
        // The embedded key is only compared to report this_device; it is not used to check the
        // signature.
        var pk = man["device"]?["public_key"]?.ToString() ?? "";
        // The signature must be this device's: the key written in the file only tells whose it claims to be.
        var sigOk = DeviceSigner.Verify(_sig.PublicKey, DeviceSigner.Message(man), man["sig"]?.ToString() ?? "");
        return new JsonObject
        {
            ["ok"] = shaOk && sigOk,
            ["sha_ok"] = shaOk, ["sig_ok"] = sigOk, ["this_device"] = pk == _sig.PublicKey,
            ["sha256"] = sha, ["expected"] = man["video"]?["sha256"]?.DeepClone(),
            ["device"] = man["device"]?["id"]?.DeepClone(), ["key_id"] = man["device"]?["key_id"]?.DeepClone(),
            ["started"] = man["started"]?.DeepClone(), ["duration_s"] = man["duration_s"]?.DeepClone(),
            ["markers"] = man["markers"]?.DeepClone(), ["don_vi"] = man["don_vi"]?.DeepClone(),
            ["reason"] = shaOk ? (sigOk ? "Tệp nguyên vẹn, chữ ký hợp lệ" : "Chữ ký chứng nhận không hợp lệ") : "Video đã bị thay đổi sau khi quay"
        };
    }

    /// <summary>
    /// Returns false for ids unknown to the index or already deleted.
    /// </summary>
    public bool Delete(string id, string by)
    {
        var e = Entry(id); if (e is null) return false;
        if (Current?.Id == id && Busy) throw new InvalidOperationException("Không xoá phiên đang quay");
        var path = e["path"]!.ToString();
        // Each file is deleted on its own; a failure is logged and the rest continue, and the
        // deleted marker is still appended.
        foreach (var f in new[] { path, ManifestPath(path), Path.ChangeExtension(path, ".jpg") })
            try { if (File.Exists(f)) File.Delete(f); } catch (Exception ex) { Log.W("Không xoá được " + f + ": " + ex.Message); }
        lock (_l) File.AppendAllText(_p.Index, new JsonObject { ["id"] = id, ["deleted"] = true, ["by"] = by, ["at"] = DateTimeOffset.Now.ToString("o") }.ToJsonString() + "\n");
        _audit.Append("delete", new JsonObject { ["id"] = id, ["sha256"] = e["sha256"]?.DeepClone(), ["by"] = by });
        Log.W($"Xoá bản quay {id} ({by})");
        return true;
    }

    /// Dọn phiên kiosk quá hạn lưu.
    public int Purge()
    {
        var days = _s().KioskKeepDays;
        // Zero or negative keep-days turns purging off.
        if (days <= 0) return 0;
        var cutoff = DateTimeOffset.Now.AddDays(-days);
        var n = 0;
        // A limit of 100000 reads the whole library; entries whose start time fails to parse are
        // left alone.
        foreach (var e in List(100000))
        {
            if (e["kind"]?.ToString() != "kiosk") continue;
            if (DateTimeOffset.TryParse(e["started"]?.ToString(), out var t) && t < cutoff && Delete(e["id"]!.ToString(), $"tự xoá sau {days} ngày")) n++;
        }
        return n;
    }

    private void Pulse(string kind, JsonObject data)
    {
        // Listener exceptions are swallowed so a faulty subscriber cannot interrupt starting,
        // stopping or packaging.
        try { OnPulse?.Invoke(kind, data); }
        catch { }
    }
}
