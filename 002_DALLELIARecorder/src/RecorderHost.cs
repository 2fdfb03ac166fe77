/*
 * Runs the recorder's local web host. The constructor builds the shared services from one data
 * directory. StartAsync puts one gate middleware, the page with the injected UI token, the static
 * UI, the UI API under /api/app and the key-protected external API under /api/ext onto a server
 * bound to the loopback port. Handlers read Settings and Studio through the properties on every
 * request, so when the settings route replaces them, later requests use the new objects. StopAsync
 * runs the shutdown in order: the purge timer, any active session, the server, and then the
 * engine.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DALLELIA.Recorder;

/// <summary>Host cục bộ: UI tĩnh + API. 127.0.0.1 tuyệt đối.</summary>
public sealed class RecorderHost
{
    public Paths P { get; }
    /// <summary>
    /// Has a private setter because the settings route swaps in a new object. Studio and Updater
    /// get it through a lambda, so they see the new value without being rebuilt.
    /// </summary>
    public Settings Settings { get; private set; }
    public AuditLog Audit { get; }
    public Updater Updater { get; }
    public LicenseService License { get; }
    public RecorderLink Link { get; }
    public DeviceSigner Signer { get; }
    /// <summary>
    /// Replaced by MakeStudio when the simulation flag changes. The Updater's IsBusy lambda reads
    /// this property rather than a captured instance, so it follows the replacement.
    /// </summary>
    public Studio Studio { get; private set; }
    public int Port { get; }
    /// <summary>
    /// Used as the bind address with the trailing slash trimmed, and written to the log once
    /// startup finishes.
    /// </summary>
    public string Url => $"http://127.0.0.1:{Port}/";
    public string DeviceId { get; }
    /// <summary>UI token: chống CSRF từ trang trình duyệt khác (tiêu đề x-ui hoặc ?ui=).</summary>
    private readonly string _uiToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    /// <summary>
    /// Delegates to whichever Studio is current.
    /// </summary>
    public bool Busy => Studio.Busy;
    private WebApplication? _app;
    private Timer? _purge;
    /// <summary>
    /// Snake_case names, with relaxed escaping so Vietnamese text stays readable in the JSON. Only
    /// the info and settings routes use these options, including when they read the settings body.
    /// Other routes serialize with the defaults.
    /// </summary>
    private static readonly JsonSerializerOptions J = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Paths comes first because every service takes it, and Log.Init runs before anything can log.
    /// Settings is loaded before MakeStudio, which reads Settings.Simulation to choose the engine.
    /// Audit and Signer exist before the Studio that receives them. Updater is built last because
    /// its IsBusy reads Studio.
    /// </summary>
    public RecorderHost(string? dataDir = null, int port = AppInfo.Port)
    {
        P = new Paths(dataDir);
        Log.Init(P);
        Settings = Settings.Load(P);
        DeviceId = P.DeviceId();
        Port = port;
        Audit = new AuditLog(P);
        Signer = new DeviceSigner(P);
        License = new LicenseService(P);
        Link = new RecorderLink(P);
        Studio = MakeStudio();
        Updater = new Updater(P, () => Settings, DeviceId) { IsBusy = () => Studio.Busy };
    }

    /// <summary>
    /// Chooses the simulated engine on non-Windows systems or when simulation is on. Otherwise it
    /// uses the engine executable under the app's base directory. It also wires the license code,
    /// the finish callback and the pulse-to-packet mapping into the new Studio.
    /// </summary>
    private Studio MakeStudio()
    {
        var engine = (!OperatingSystem.IsWindows() || Settings.Simulation)
            ? (IEngine)new SimEngine()
            : new ProcessEngine(Path.Combine(AppContext.BaseDirectory, "engine", "DALLELIA-Recorder-Engine.exe"));
        var s = new Studio(P, () => Settings, Audit, Signer, DeviceId, engine) {
            LicenseCode = () => License.Cert?.Code,
            OnFinished = ses => _ = Task.Run(async () => {
                try { await Link.Notify(ses); } catch (Exception e) { Log.W("Webhook: " + e.Message); }
            })
        };
        s.OnPulse += (kind, d) =>
        {
            // Only these four lifecycle kinds become packets, and any other pulse kind is ignored.
            // For example, a "done" pulse titled "Kho A" is recorded as "Đã ký chứng nhận · Kho A"
            // with the pulse's status and id.
            if (kind is "start" or "stop" or "done" or "failed")
            {
                Link.Packet("sys", (kind == "start" ? "Bắt đầu quay" : kind == "stop" ? "Dừng quay" : kind == "done" ? "Đã ký chứng nhận" : "Lỗi ghi hình") + " · " + d["title"], d["status"]?.ToString() ?? "",
                    new JsonObject { ["id"] = d["id"]?.DeepClone() });
            }
        };
        return s;
    }

    /// <summary>
    /// Returns true when the license is valid or simulation is on. Otherwise deny holds a 402
    /// response carrying the current license status, and callers return it unchanged.
    /// </summary>
    private bool CanRecord(out IResult? deny)
    {
        deny = null;
        if (License.Valid || Settings.Simulation) return true;
        deny = Results.Json(new { error = "Hết hạn dùng thử hoặc chưa kích hoạt token – vào Cấu hình › Bản quyền để nhập token do DALLELIA cấp", license = License.Status() }, statusCode: 402);
        return false;
    }

    /// <summary>
    /// Asks the engine for its sources and prefers the display flagged main, then falls back to the
    /// first display. With no displays at all, id and name come out null. Any ListAsync failure
    /// propagates, and both callers sit inside a try that turns it into a 409.
    /// </summary>
    private async Task<JsonObject?> DefaultSource()
    {
        var d = await Studio.Engine.ListAsync();
        var main = (d["displays"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(x => x["main"]?.GetValue<bool>() == true) ?? (d["displays"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault();
        return new JsonObject { ["type"] = "display", ["id"] = main?["id"]?.DeepClone(), ["name"] = main?["name"]?.DeepClone() };
    }

    // Chỉ nhận display/window với id không rỗng, tối đa 120 ký tự; tên cắt còn 120 ký tự.
    // rect chỉ giữ khi đúng 4 phần tử, mỗi giá trị âm đưa về 0.
    private static JsonObject? CleanSource(JsonNode? n)
    {
        if (n is not JsonObject b) return null;
        string? type = b["type"]?.ToString();
        if (type is not ("display" or "window")) throw new ArgumentException("Nguồn quay phải là display hoặc window");
        string id = b["id"]?.ToString() ?? "";
        if (id.Length > 120 || id.Length == 0) throw new ArgumentException("Thiếu mã nguồn quay");
        // A missing name becomes "", and a 150-character name keeps only its first 120 characters.
        var so = new JsonObject { ["type"] = type, ["id"] = id, ["name"] = (b["name"]?.ToString() ?? "").Length <= 120 ? b["name"]?.ToString() ?? "" : (b["name"]?.ToString() ?? "")[..120] };
        // Example: a rect of [-5, 10, 800, 600] is stored as [0, 10, 800, 600], and null elements
        // become 0. A three-element array is dropped entirely, and the source is kept without a
        // rect.
        if (b["rect"] is JsonArray rc && rc.Count == 4) so["rect"] = new JsonArray(rc.Select(x => (JsonNode?)Math.Max(0, x?.GetValue<int>() ?? 0)).ToArray());
        return so;
    }

    /// <summary>
    /// A null body, a missing key or a JSON null all give "", never null. Trimming happens before
    /// truncation, so "  abcd " with max 3 gives "abc".
    /// </summary>
    private static string? Str(JsonObject? b, string k, int max)
    {
        var v = b?[k]?.ToString()?.Trim() ?? "";
        return v.Length > max ? v[..max] : v;
    }

    // An empty body counts as no body, so every field takes its default.
    private static async Task<JsonObject?> Body(HttpContext ctx) => await new StreamReader(ctx.Request.Body).ReadToEndAsync() is { Length: > 0 } t ? JsonNode.Parse(t) as JsonObject : null;

    public async Task StartAsync(string webRoot)
    {
        Log.W($"{AppInfo.Name} {AppInfo.Version}+{AppInfo.Build} khởi động · dữ liệu {P.Data} · bộ máy {Studio.Engine.Kind}");
        var builder = WebApplication.CreateSlimBuilder();
        // Binds only to the loopback URL, so other machines cannot reach the socket at all.
        builder.WebHost.UseUrls(Url.TrimEnd('/'));
        builder.Logging.ClearProviders();
        _app = builder.Build();
        var app = _app;
        // Chấn lưu: chỉ 127.0.0.1 (chống relay/DNS rebinding) + header bảo mật. /api/ext cần khoá API, /api còn lại cần UI token.
        app.Use(async (ctx, next) =>
        {
            // A connection without a remote address is not rejected by this check; only a known
            // non-loopback address is.
            if (ctx.Connection.RemoteIpAddress is { } ip && !IPAddress.IsLoopback(ip)) { ctx.Response.StatusCode = 403; return; }
            var h = ctx.Response.Headers;
            h["X-Content-Type-Options"] = "nosniff";
            h["X-Frame-Options"] = "DENY";
            h["Referrer-Policy"] = "no-referrer";
            h["Content-Security-Policy"] = "default-src 'self'; img-src 'self' data: blob:; media-src 'self' blob:; style-src 'self' 'unsafe-inline'; script-src 'self'; connect-src 'self'; frame-ancestors 'none'";
            h["Permissions-Policy"] = "camera=(), microphone=(), geolocation=()";
            // Chống DNS rebinding: tên miền lạ trỏ về 127.0.0.1 bị từ chối.
            var host = ctx.Request.Host.Host;
            if (host != "127.0.0.1" && host != "localhost") { ctx.Response.StatusCode = 421; return; }
            var pth = ctx.Request.Path;
            if (pth.StartsWithSegments("/api/ext"))
            {
                h["Cache-Control"] = "no-store";
                // When linking is disabled, every /api/ext call is refused, even with a valid key.
                // Each refusal is also logged as an incoming packet.
                if (!Link.Config.Enabled || !Link.KeyOk(ctx.Request.Headers["x-api-key"]))
                {
                    ctx.Response.StatusCode = 401;
                    await ctx.Response.WriteAsync("{\"error\":\"Thiếu hoặc sai khoá API (x-api-key)\"}");
                    Link.Packet("in", $"{ctx.Request.Method} {ctx.Request.Path}", "401 · từ chối", null);
                    return;
                }
            }
            else if (pth.StartsWithSegments("/api"))
            {
                h["Cache-Control"] = "no-store";
                // Either the x-ui header or the ui query value must equal this process's token.
                // Paths outside /api, such as the pages and static files, load without it.
                if (ctx.Request.Headers["x-ui"] != _uiToken && ctx.Request.Query["ui"] != _uiToken)
                { ctx.Response.StatusCode = 401; await ctx.Response.WriteAsync("{\"error\":\"unauthorized\"}"); return; }
            }
            await next();
        });
        // The token is inserted by replacing an exact empty meta tag. If index.html lacks that
        // tag, the page is served without a token, and its API calls get 401. The no-store header
        // matters because the token is regenerated each run, so a cached page would carry a dead
        // token.
        app.MapGet("/", async ctx =>
        {
            // Gắn UI token vào trang qua thẻ meta.
            var html = (await File.ReadAllTextAsync(Path.Combine(webRoot, "index.html")))
                .Replace("<meta name=\"dallelia-ui\" content=\"\">", "<meta name=\"dallelia-ui\" content=\"" + _uiToken + "\"><meta name=\"dallelia-host\" content=\"app\">");
            ctx.Response.ContentType = "text/html; charset=utf-8"; ctx.Response.Headers["Cache-Control"] = "no-store";
            await ctx.Response.WriteAsync(html);
        });
        // Same output as the "/" route, so both entry URLs receive the token.
        app.MapGet("/index.html", async ctx => { var html = (await File.ReadAllTextAsync(Path.Combine(webRoot, "index.html"))).Replace("<meta name=\"dallelia-ui\" content=\"\">", "<meta name=\"dallelia-ui\" content=\"" + _uiToken + "\"><meta name=\"dallelia-host\" content=\"app\">"); ctx.Response.ContentType = "text/html; charset=utf-8"; ctx.Response.Headers["Cache-Control"] = "no-store"; await ctx.Response.WriteAsync(html); });
        // Adds a woff2 mapping because ServeUnknownFileTypes is off, and files whose extension has
        // no mapping are not served.
        var mime = new FileExtensionContentTypeProvider(); mime.Mappings[".woff2"] = "font/woff2";
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new Microsoft.Extensions.FileProviders.PhysicalFileProvider(webRoot),
            ServeUnknownFileTypes = false,
            ContentTypeProvider = mime,
            OnPrepareResponse = c => c.Context.Response.Headers["Cache-Control"] = "no-cache"
        });

        // ── API UI (127.0.0.1 + X-UI)
        app.MapGet("/api/app/info", () =>
        {
            // Verifies the audit chain on every info request and returns the entry count together
            // with the first failing entry.
            var (entries, fail) = Audit.Verify();
            return Results.Json(new { app = AppInfo.Name, version = AppInfo.Version, build = AppInfo.Build, device = DeviceId,
                key = Signer.KeyId, data = P.Data, os = Environment.OSVersion.VersionString,
                engine = new { kind = Studio.Engine.Kind, alive = Studio.Engine.Alive, restarts = (Studio.Engine as ProcessEngine)?.Restarts ?? 0 },
                output = Settings.Output, freeGb = Math.Round(Studio.FreeGb(Settings.Output), 1),
                settings = Settings, license = License.Status(),
                audit = new { entries, firstBad = fail },
                link = new { enabled = Link.Config.Enabled, webhook = Link.Config.WebhookUrl.Length > 0 },
                update = new { state = Updater.State, message = Updater.Message, progress = Updater.Progress,
                    @checked = Updater.LastCheck, latest = Updater.Latest?["version"]?.ToString(), sideBySide = Updater.InstallRoot() != null } }, J);
        });
        app.MapPut("/api/app/settings", async (HttpContext ctx) =>
        {
            // Clean runs before anything is stored. Malformed JSON becomes a 400 carrying the
            // parser's message, and a literal null body becomes a plain 400.
            Settings? s; try { s = (await JsonSerializer.DeserializeAsync<Settings>(ctx.Request.Body, J))?.Clean(); }
            catch (Exception e) { return Results.Json(new { error = e.Message }, statusCode: 400); }
            if (s == null) return Results.BadRequest();
            // Refused while recording, so the engine is never replaced under a running session.
            if (Studio.Busy) return Results.Json(new { error = "Đang quay – dừng phiên trước khi đổi cấu hình" }, statusCode: 409);
            // Only a change of Simulation rebuilds the Studio, after killing the old engine. Other
            // changes reach the existing Studio through its Settings lambda.
            bool reengine = s.Simulation != Settings.Simulation;
            Settings = s; s.Save(P);
            if (reengine) { Studio.Engine.Kill(); Studio = MakeStudio(); }
            // The audit entry records only these four fields, not the whole settings object.
            Audit.Append("settings", new JsonObject { ["fps"] = s.Fps, ["quality"] = s.Quality, ["output"] = s.Output, ["kiosk_keep_days"] = s.KioskKeepDays });
            return Results.Json(new { ok = true, settings = Settings, output = Settings.Output }, J);
        });
        app.MapGet("/api/app/sources", async () =>
        {
            // An engine failure is reported as 503 instead of an unhandled error.
            try { return Results.Json(await Studio.Engine.ListAsync()); }
            catch (Exception e) { return Results.Json(new { error = e.Message }, statusCode: 503); }
        });
        // Polled by the UI. The session is null when nothing is current.
        app.MapGet("/api/app/record/state", () => Results.Json(new { session = Studio.Current?.View(), busy = Studio.Busy, engine = Studio.Engine.Kind, freeGb = Math.Round(Studio.FreeGb(Settings.Output), 1) }));
        app.MapPost("/api/app/record/start", async (HttpContext ctx) =>
        {
            // The license check runs before the body is read, so an unlicensed call never starts
            // the engine.
            if (!CanRecord(out var denied)) return denied!;
            var b = await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject;
            try
            {
                // An absent source falls back to the default display. A malformed source throws
                // from CleanSource and ends as a 409 with its message.
                var src = CleanSource(b?["source"]) ?? await DefaultSource();
                // Any kind other than "kiosk" becomes "manual". UI starts are tagged "ui" and pass
                // no time limit.
                var s = await Studio.StartAsync(new StartRequest(Str(b, "kind", 10) == "kiosk" ? "kiosk" : "manual", Str(b, "title", 120), Str(b, "reference", 80), Str(b, "station", 60), src, "ui"));
                return Results.Json(s.View());
            }
            catch (Exception e) { return Results.Json(new { error = e.Message }, statusCode: 409); }
        });
        app.MapPost("/api/app/record/pause", async () =>
        {
            // Returns the current view after pausing, or JSON null when there is no session.
            // Resume and stop below answer the same way.
            await Studio.PauseAsync();
            return Results.Json(Studio.Current?.View());
        });
        app.MapPost("/api/app/record/resume", async () => { await Studio.ResumeAsync(); return Results.Json(Studio.Current?.View()); });
        app.MapPost("/api/app/record/stop", async () => Results.Json((await Studio.StopAsync("Dừng trên giao diện"))?.View()));
        app.MapPost("/api/app/record/marker", async (HttpContext ctx) =>
        {
            var b = await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject;
            // Thêm mốc khi không còn phiên đang quay: trả 409.
            try { return Results.Json(Studio.Marker(Str(b, "label", 120) is { Length: > 0 } m ? m : "Mốc")); } catch (Exception e) { return Results.Json(new { error = e.Message }, statusCode: 409); }
        });
        // The UI list is capped at 500 entries and includes the output folder.
        app.MapGet("/api/app/recordings", () => Results.Json(new { items = Studio.List(500), output = Settings.Output }));
        app.MapGet("/api/app/recordings/{id}/video", (string id) =>
        {
            var e = Studio.Entry(id);
            // A catalog entry whose file has since vanished is answered with 404, not an error.
            if (e == null || !File.Exists(e["path"]!.ToString())) return Results.NotFound();
            return Results.File(e["path"]!.ToString(), "video/mp4", enableRangeProcessing: true); // Range: cho tua trong trình duyệt mà không ép tải hết
        });
        app.MapGet("/api/app/recordings/{id}/thumb", (string id) =>
        {
            var t = Studio.Entry(id)?["thumb"]?.ToString();
            if (t == null || !File.Exists(t)) return Results.NotFound();
            return Results.File(t, "image/jpeg");
        });
        app.MapGet("/api/app/recordings/{id}/certificate", (string id) =>
        {
            // Tải riêng gói ký của bản quay
            var e = Studio.Entry(id);
            // The certificate is downloaded under the name "<id>.dallelia.json".
            if (e == null || !File.Exists(Studio.ManifestPath(e["path"]!.ToString()))) return Results.NotFound();
            return Results.File(Studio.ManifestPath(e["path"]!.ToString()), "application/json", e["id"] + ".dallelia.json");
        });
        app.MapPost("/api/app/recordings/{id}/verify", async (string id) =>
        {
            var e = Studio.Entry(id);
            if (e == null) return Results.NotFound();
            // Returns Studio.Verify's result for the entry's video path unchanged.
            return Results.Json(await Studio.Verify(e["path"]!.ToString()));
        });
        app.MapDelete("/api/app/recordings/{id}", (string id) =>
        {
            // A false result from Delete means an unknown id (404). An exception from Delete
            // becomes a 409 with its message.
            try { return Studio.Delete(id, "người dùng") ? Results.Json(new { ok = true }) : Results.NotFound(); }
            catch (Exception e) { return Results.Json(new { error = e.Message }, statusCode: 409); }
        });
        app.MapPost("/api/app/recordings/{id}/reveal", (string id) =>
        {
            var e = Studio.Entry(id);
            // An unknown id and a non-Windows system both answer 200 with ok false.
            if (e == null || !OperatingSystem.IsWindows()) return Results.Json(new { ok = false });
            // ArgumentList hands "/select," and the path to Explorer as separate arguments, so
            // paths with spaces need no manual quoting.
            Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { "/select,", e["path"]!.ToString() }, UseShellExecute = false });
            return Results.Json(new { ok = true });
        });
        app.MapPost("/api/app/output/open", () =>
        {
            if (!OperatingSystem.IsWindows()) return Results.Json(new { ok = false, output = Settings.Output });
            Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { Settings.Output }, UseShellExecute = false });
            return Results.Json(new { ok = true });
        });
        // Returns the last 100 entries alongside a fresh chain verification.
        app.MapGet("/api/app/audit", () => { var (n, f) = Audit.Verify(); return Results.Json(new { entries = Audit.Recent(100), verify = new { entries = n, firstBad = f } }); });
        // Cập nhật, bản quyền, liên kết ngoài
        app.MapPost("/api/app/update/check", async () => { try { await Updater.CheckAsync(true); return Results.Json(new { ok = true, state = Updater.State, message = Updater.Message }); } catch (Exception e) { return Results.Json(new { ok = false, message = e.Message }); } });
        // ok reflects only whether the state became "applying" right after TryApply returned.
        app.MapPost("/api/app/update/apply", () => { Updater.TryApply(true); return Results.Json(new { ok = Updater.State == "applying", state = Updater.State }); });
        app.MapGet("/api/app/license", () => Results.Json(License.Status()));
        app.MapPost("/api/app/license/activate", async (HttpContext ctx) =>
        {
            var b = await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject;
            // A missing code is passed on as "". Activation errors return 400 together with the
            // unchanged license status.
            try { return Results.Json(await License.ActivateAsync(b?["code"]?.ToString() ?? "")); }
            catch (Exception e) { return Results.Json(new { error = e.Message, license = License.Status() }, statusCode: 400); }
        });
        // Without a certificate this requests a trial; with one it re-checks it. Failures of
        // either call give 502.
        app.MapPost("/api/app/license/check", async () => { try { if (License.Cert == null) await License.TrialAsync(); else await License.CheckAsync(); } catch (Exception e) { return Results.Json(new { error = e.Message, license = License.Status() }, statusCode: 502); } return Results.Json(License.Status()); });
        app.MapGet("/api/app/link", () => Results.Json(Link.View()));
        app.MapPut("/api/app/link", async (HttpContext ctx) =>
        {
            // A missing or non-object body becomes an empty object, so Update still runs and
            // validates it.
            var b = (await JsonNode.ParseAsync(ctx.Request.Body) as JsonObject) ?? new JsonObject();
            try { Link.Update(b); } catch (Exception e) { return Results.Json(new { error = e.Message }, statusCode: 400); }
            // The rotated flag comes from the request's rotate_key, not from Link itself.
            Audit.Append("link", new JsonObject { ["enabled"] = Link.Config.Enabled, ["webhook"] = Link.Config.WebhookUrl, ["rotated"] = b["rotate_key"]?.GetValue<bool>() ?? false });
            return Results.Json(new { ok = true, link = Link.View() });
        });
        // Sends a fabricated kiosk session with id REC-TEST through the real notify path and
        // reports the resulting ok flag and code.
        app.MapPost("/api/app/link/test", async () => { var (ok, code) = await Link.Notify(new Session { Id = "REC-TEST", Kind = "kiosk", Title = "Gói thử từ " + AppInfo.Name, Source = new JsonObject { ["type"] = "display" }, Path = "test.mp4", Status = "done" }, true); return Results.Json(new { ok, code }); });
        // A missing or non-numeric since value means 0.
        app.MapGet("/api/app/link/packets", (HttpContext ctx) => { long since = long.TryParse((string?)ctx.Request.Query["since"], out var v) ? v : 0; return Results.Json(new { items = Link.Packets(since) }); });
        // REST liên kết ngoài (401 khi tắt liên kết hoặc sai khoá)
        app.MapGet("/api/ext/v1/status", () => Results.Json(new { app = AppInfo.Name, version = AppInfo.Version, device = DeviceId, key = Signer.KeyId, engine = Studio.Engine.Kind, busy = Studio.Busy, current = Studio.Current?.Id, license = new { valid = License.Valid || Settings.Simulation, kind = License.Cert?.Kind, expires = License.Cert?.Exp }, freeGb = Math.Round(Studio.FreeGb(Settings.Output), 1) }));
        app.MapGet("/api/ext/v1/sources", async () => { try { return Results.Json(await Studio.Engine.ListAsync()); } catch (Exception e) { return Results.Json(new { error = e.Message }, statusCode: 503); } });
        app.MapPost("/api/ext/v1/sessions", async (HttpContext ctx) =>
        {
            // Trần hợp lý cho body: không giới hạn thì một POST có thể giữ RAM vô hạn.
            if (ctx.Request.ContentLength is > 8_000) return Results.StatusCode(413);
            // A license refusal is logged as a packet before the 402 is returned.
            if (!CanRecord(out var denied)) { Link.Packet("in", "Mở phiên quay", "402 · chưa có bản quyền"); return denied!; }
            var b = await Body(ctx);
            try
            {
                var src = CleanSource(b?["source"]) ?? await DefaultSource();
                // External sessions are always kiosk sessions tagged "api". max_minutes is
                // optional, and a missing value passes null.
                var s = await Studio.StartAsync(new StartRequest("kiosk", Str(b, "title", 120), Str(b, "reference", 80), Str(b, "station", 60), src, "api", b?["max_minutes"]?.GetValue<int>()));
                Link.Packet("in", "Mở phiên quay · " + s.Title, "201", new JsonObject { ["id"] = s.Id, ["reference"] = s.Reference });
                return Results.Json(s.View(), statusCode: 201);
            }
            catch (Exception e) { Link.Packet("in", "Mở phiên quay", "409 · " + e.Message); return Results.Json(new { error = e.Message, current = Studio.Current?.Id }, statusCode: 409); }
        });
        app.MapGet("/api/ext/v1/sessions/{id}", (string id) =>
        {
            // The live session returns its full view. Any other id falls back to the catalog,
            // which reports it as done with its hash, size and timing.
            if (Studio.Current?.Id == id) return Results.Json(Studio.Current.View());
            // Phiên đã xong vẫn tra cứu được qua danh mục
            var e = Studio.Entry(id);
            return e == null ? Results.NotFound() : Results.Json(new { id, status = "done", sha256 = e["sha256"]?.ToString(), size = e["size"]?.GetValue<long>(), duration_s = e["duration_s"]?.GetValue<double>(), started = e["started"]?.ToString() });
        });
        app.MapPost("/api/ext/v1/sessions/{id}/markers", async (string id, HttpContext ctx) =>
        {
            // Both conditions are needed: the id must be the current session's id, and the studio
            // must be actively busy.
            if (Studio.Current?.Id != id || !Studio.Busy) return Results.Json(new { error = "Phiên không còn đang quay" }, statusCode: 409);
            var b = await Body(ctx);
            var m = Studio.Marker(Str(b, "label", 120) is { Length: > 0 } ml ? ml : "Mốc");
            Link.Packet("in", $"Mốc · {m["label"]}", "200", new JsonObject { ["id"] = id, ["t"] = m["t"]?.DeepClone() });
            return Results.Json(m);
        });
        app.MapPost("/api/ext/v1/sessions/{id}/stop", async (string id, HttpContext ctx) =>
        {
            // Stopping an already finished session answers "done" instead of failing, so repeated
            // stop calls are harmless. Unknown ids get 404.
            if (Studio.Current?.Id != id) return Studio.Entry(id) != null ? Results.Json(new { id, status = "done" }) : Results.NotFound();
            var b = await Body(ctx);
            string reason = Str(b, "reason", 120) is { Length: > 0 } rs ? rs : "Phần mềm gọi dừng";
            var s = await Studio.StopAsync(reason);
            Link.Packet("in", "Đóng phiên quay · " + s?.Title, "200", new JsonObject { ["id"] = id });
            // With wait=1, the handler waits up to 30 seconds for Done, then returns the view and
            // manifest whether or not it finished.
            if (ctx.Request.Query["wait"] == "1" && s != null)
            {
                await Task.WhenAny(s.Done.Task, Task.Delay(30_000));
                return Results.Json(new { session = s.View(), manifest = s.Manifest });
            }
            return Results.Json(s?.View());
        });
        // Example: limit=500 is clamped to 200, limit=0 to 1, and a missing or invalid limit gives
        // 50.
        app.MapGet("/api/ext/v1/sessions", (HttpContext ctx) => { int n = int.TryParse((string?)ctx.Request.Query["limit"], out var v) ? Math.Clamp(v, 1, 200) : 50; return Results.Json(new { items = Studio.List(n) }); });

        // Not awaited, so license work runs alongside server startup.
        License.StartAsync();
        await app.StartAsync();
        Updater.Start();
        // The timer is kept in _purge so that StopAsync can dispose it.
        _purge = new Timer(_ =>
        {
            // Kiosk: định kỳ dọn bản quay quá hạn (lần đầu sau 2 phút, sau đó mỗi 6 giờ).
            try { int n = Studio.Purge(); if (n > 0) Log.W($"Đã tự xoá {n} bản quay kiosk quá hạn"); } catch (Exception e) { Log.W("Dọn bản quay: " + e.Message); }
        }, null, TimeSpan.FromMinutes(2), TimeSpan.FromHours(6));
        Log.W("Giao diện: " + Url);
    }

    /// <summary>
    /// The order matters. The purge timer stops first. A running session is then stopped and given
    /// up to 15 seconds to finish. The server gets 3 seconds to shut down, and the engine is killed
    /// last so it can finish the session first. Errors in the first two steps are swallowed so
    /// shutdown always reaches Kill.
    /// </summary>
    public async Task StopAsync()
    {
        _purge?.Dispose();
        try { if (Studio.Busy) { var s = await Studio.StopAsync("Thoát ứng dụng"); if (s != null) await Task.WhenAny(s.Done.Task, Task.Delay(15_000)); } } catch { }
        try { if (_app != null) { using var cts = new CancellationTokenSource(3000); await _app.StopAsync(cts.Token); } } catch { }
        Studio.Engine.Kill();
    }
}
