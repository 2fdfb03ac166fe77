using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DALLELIA.Recorder;

// ---------------------------------------------------------------------------
// External API = nửa "cung tròn" Ứng dụng → DALLELIA.
//   • Client gọi vào PRC bằng API key.
//   • Khi ghi xong, PRC PUSH certificate sang webhook của khách hàng (HMAC).
//   • Link-events: hàng đợi gói sự kiện để bên ngoài rút theo seq.
// ---------------------------------------------------------------------------

/// <summary>Cấu hình API — lưu riêng (api.json), KHÔNG vào settings.json.</summary>
public sealed class ExtConfig
{
    public bool Enabled { get; set; } = true;
    public string ApiKey { get; set; } = "";            // khách → PRC
    public string WebhookUrl { get; set; } = "";        // PRC → khách
    public string WebhookSecret { get; set; } = "";     // ký HMAC-SHA256
    public bool WebhookManual { get; set; }             // true = cả --manual cũng gửi
}

/// <summary>Quản cấu hình API + hàng đợi sự kiện link-events (ring buffer 200 gói
/// trong RAM, mỗi gói cũng được ghi thêm vào logs/link.jsonl). Rút theo seq
/// bằng Packets(since).</summary>
public sealed class RecorderLink
{
    private readonly Paths _p;
    private readonly object _l = new();
    private readonly LinkedList<JsonObject> _pk = new();   // {seq,at,dir,title,status,meta}
    private long _seq;
    public ExtConfig Config { get; private set; }

    public RecorderLink(Paths p)
    {
        _p = p;
        try
        {
            Config = File.Exists(p.ApiFile)
                ? JsonSerializer.Deserialize<ExtConfig>(File.ReadAllText(p.ApiFile), J) ?? new() : new();
        }
        catch { Config = new(); }
        bool keysMissing = false;
        // A key or secret shorter than 24 chars, including the empty default or an unreadable
        // api.json, is replaced and saved once, so every later check has a real value.
        if (Config.ApiKey.Length < 24) { Config.ApiKey = NewKey("rk_"); keysMissing = true; }
        if (Config.WebhookSecret.Length < 24) { Config.WebhookSecret = NewKey("whs_"); keysMissing = true; }
        if (keysMissing) Save();
    }
    /// <summary>
    /// Keys are the prefix plus 20 random bytes as 40 lowercase hex chars, so "rk_" gives 43 chars,
    /// well above the 24-char minimum checked at load.
    /// </summary>
    private static string NewKey(string prefix) =>
        prefix + Convert.ToHexString(RandomNumberGenerator.GetBytes(20)).ToLowerInvariant();
    private void Save()
    {
        // Writing to a .tmp file and then moving it over api.json means a crash mid-write leaves
        // the old file whole rather than a truncated one.
        var tmp = _p.ApiFile + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(Config, J));
        File.Move(tmp, _p.ApiFile, true);
    }
    /// <summary>
    /// An empty key is refused before comparing; FixedTimeEquals keeps the comparison time
    /// independent of where the bytes first differ.
    /// </summary>
    public bool KeyOk(string key) =>
        key is { Length: > 0 }
        && CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(Config.ApiKey));

    public JsonObject View() => new()
    {
        ["enabled"] = Config.Enabled, ["api_key"] = Config.ApiKey,
        ["webhook_url"] = Config.WebhookUrl, ["webhook_secret"] = Config.WebhookSecret,
        ["webhook_manual"] = Config.WebhookManual, ["base"] = $"http://127.0.0.1:{AppInfo.Port}/api/ext/v1"
    };
    /// <summary>
    /// Only fields present in the body change; a bad webhook URL throws before Save, so nothing is
    /// written for that request.
    /// </summary>
    public void Update(JsonObject b)
    {
        lock (_l)
        {
            if (b["enabled"] is { } e) Config.Enabled = e.GetValue<bool>();
            if (b["webhook_manual"] is { } w) Config.WebhookManual = w.GetValue<bool>();
            if (b["webhook_url"] is { } u)
            {
                var s = u.ToString().Trim();
                // An empty URL is allowed and turns webhooks off; otherwise it must be absolute
                // http or https and at most 300 chars.
                if (s.Length > 0 && (!Uri.TryCreate(s, UriKind.Absolute, out var ur) ||
                    ur.Scheme is not ("https" or "http") || s.Length > 300))
                    throw new ArgumentException("Webhook phải là địa chỉ http(s) đầy đủ");
                Config.WebhookUrl = s;
            }
            // Rotating the key makes every client holding the old key fail KeyOk from this point
            // on.
            if (b["rotate_key"]?.GetValue<bool>() == true) Config.ApiKey = NewKey("rk_");
            if (b["rotate_secret"]?.GetValue<bool>() == true) Config.WebhookSecret = NewKey("whs_");
            Save();
        }
    }

    // ---------- link-events queue ----------
    public void Packet(string dir, string title, string status, JsonObject? meta = null)
    {
        var p = new JsonObject
        {
            ["at"] = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ss"),
            ["dir"] = dir, ["title"] = title, ["status"] = status, ["meta"] = meta
        };
        lock (_l)
        {
            // seq is taken under the lock, so the buffer stays in seq order for a reader polling by since.
            p["seq"] = ++_seq;
            // The buffer keeps only the newest 200 packets; a reader whose since is older than
            // those silently misses the dropped ones.
            _pk.AddLast(p);
            while (_pk.Count > 200) _pk.RemoveFirst();
        }
        // The file append happens outside the lock and any failure is swallowed, so the jsonl log
        // can miss or reorder lines relative to RAM.
        try { File.AppendAllText(Path.Combine(_p.Logs, "link.jsonl"), p.ToJsonString() + "\n"); }
        catch { /* best effort */ }
    }
    public List<JsonObject> Packets(long since)
    {
        // Clones are returned so callers cannot change the stored packets after the lock is
        // released.
        lock (_l) return _pk.Where(p => p["seq"]!.GetValue<long>() > since).Select(p => (JsonObject)p.DeepClone()).ToList();
    }

    // ---------- webhook → khách ----------
    /// Gửi 1 event + certificate tới WebhookUrl. 3 lần (chờ 1,5s/3s/4,5s). Trả (ok, http).
    public async Task<(bool ok, int http)> Notify(Session s, bool test = false)
    {
        var url = Config.WebhookUrl;
        // With no URL nothing is sent; manual sessions are sent only when WebhookManual is on,
        // unless this is a test.
        if (string.IsNullOrEmpty(url) || (!test && s.Kind == "manual" && !Config.WebhookManual)) return (false, 0);
        var body = new JsonObject
        {
            ["event"] = test ? "recording.test" : s.Status == "done" ? "recording.completed" : "recording.failed",
            ["delivery_id"] = Guid.NewGuid().ToString("N"),
            ["sent_at"] = DateTimeOffset.Now.ToString("o"),
            ["session"] = s.View(),
            ["certificate"] = s.Manifest?.DeepClone()
        };
        // The body is serialized once and that exact string is both signed and sent, so the
        // receiver must check the HMAC over the raw bytes.
        var json = body.ToJsonString();
        // HMAC (Stripe/GitHub-dạng): ràng buộc bằng secret.
        var mac = Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(Config.WebhookSecret), Encoding.UTF8.GetBytes(json))).ToLowerInvariant();
        // The same delivery_id and signature go out on every attempt, so the receiver can drop
        // duplicates.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
                req.Headers.Add("X-DALLELIA-Signature", "sha256=" + mac);
                req.Headers.Add("X-DALLELIA-Event", body["event"]!.ToString());
                var t0 = DateTime.UtcNow;
                using var resp = await Http.SendAsync(req);
                Packet("out", $"Webhook · {body["event"]}", $"{(int)resp.StatusCode} · {(DateTime.UtcNow - t0).TotalMilliseconds:0}ms",
                    new JsonObject { ["host"] = new Uri(url).Host, ["id"] = s.Id });
                // A non-2xx answer counts as a failure and is retried just like an exception.
                if (resp.IsSuccessStatusCode) return (true, (int)resp.StatusCode);
            }
            catch (Exception ex) { Packet("out", "Webhook lỗi", ex.GetType().Name, new JsonObject { ["host"] = new Uri(url).Host, ["try"] = attempt + 1 }); }
            // Backoff is 1.5s, 3s, then 4.5s, including after the last attempt, so a full failure
            // takes about 9s plus up to three 10s timeouts.
            await Task.Delay(1500 * (attempt + 1));
        }
        // -1 means every attempt failed; 0 above means nothing was sent at all.
        return (false, -1);
    }
    /// <summary>
    /// One shared HttpClient is reused for all sends; the 10s timeout applies to each attempt.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static readonly JsonSerializerOptions J = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, WriteIndented = true };
}
