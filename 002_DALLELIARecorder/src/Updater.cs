using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DALLELIA.Recorder;

/// <summary>
/// Tự cập nhật: hỏi Hub lúc khởi động + mỗi 6 giờ (âm thầm, tần suất thấp).
/// Tải bản mới về updates/ → xác minh SHA-256 → giải ra app-<ver>/ cạnh bản
/// hiện tại → lật current và CHỈ khởi động lại khi không có phiên quay. Hỏng ở
/// bất kỳ bước nào thì bản cũ vẫn chạy; version cũ luôn còn sẵn để rollback
/// (current.txt đổi lại là được).
/// </summary>
public sealed class Updater
{
    private readonly Paths _p;
    private readonly Func<Settings> _s;
    private readonly string _device;
    /// <summary>Được gọi sau khi current.txt đã trỏ sang bản mới, với đường
    /// dẫn tới exe của bản mới.</summary>
    public Action<string>? OnApply;
    public string? Message { get; private set; }
    public JsonObject? Latest { get; private set; }
    public string? ReadyDir { get; private set; }   // bản tải xong, chưa áp
    public DateTimeOffset? LastCheck { get; private set; }
    public int Progress { get; private set; }       // %
    public string State { get; private set; } = "idle"; // idle|checking|uptodate|downloading|ready|applying|error
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(10) };

    public Updater(Paths p, Func<Settings> s, string device)
    {
        _p = p; _s = s; _device = device;
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("DALLELIA-Recorder/" + AppInfo.Version);
    }

    /// <summary>Thư mục gốc cài đặt (chứa app-*/ và current.txt), null nếu là
    /// bản chạy thử không theo mô hình current/app-*.</summary>
    public static string? InstallRoot()
    {
        // The trailing separator is trimmed so Name yields the folder name "app-…" rather than an
        // empty string.
        var me = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        if (!me.Name.StartsWith("app-", StringComparison.OrdinalIgnoreCase)) return null;
        var root = me.Parent;
        if (root == null || !File.Exists(Path.Combine(root.FullName, "current.txt"))) return null;
        return root.FullName;
    }

    /// <summary>Vòng lặp nền.</summary>
    public void Start()
    {
        _ = Task.Run(async () =>
        {
            await Task.Delay(TimeSpan.FromSeconds(25));
            while (true)
            {
                if (_s().AutoUpdate)
                {
                    try { await CheckAsync(download: true); }
                    catch (Exception ex) { State = "error"; Message = ex.Message; Log.W("Cập nhật: " + ex.Message); }
                }
                // Nghỉ 6 giờ; bản đã tải xong → thử áp mỗi phút tới khi xong
                // (TryApply tự đợi phiên quay kết thúc).
                for (int i = 0; i < 360; i++) { await Task.Delay(TimeSpan.FromMinutes(1)); TryApply(); }
            }
        });
    }

    public async Task CheckAsync(bool download)
    {
        // This prevents a manual check from overlapping a running check, download or apply.
        if (State is "checking" or "downloading" or "applying") return;
        // A failed check ends in "error" whoever started it, so a later check runs again.
        try { await Check(download); }
        catch (Exception ex) { State = "error"; Message = ex.Message; throw; }
    }

    private async Task Check(bool download)
    {
        State = "checking"; Message = null; LastCheck = DateTimeOffset.Now;
        var url = $"{AppInfo.HubBase}/api/v1/updates/check?app={AppInfo.AppId}&platform={AppInfo.Platform}" +
                  $"&version={AppInfo.Version}&build={AppInfo.Build}&device={Uri.EscapeDataString(_device)}";
        var j = await _http.GetFromJsonAsync<JsonObject>(url);
        var latest = j?["latest"] as JsonObject;
        Latest = latest;
        var build = latest?["build"]?.GetValue<int>() ?? 0;
        if (latest == null || build <= AppInfo.Build)
        {
            State = "uptodate"; Message = $"Đang dùng bản mới nhất {AppInfo.Version}"; return;
        }
        Message = $"Có bản {latest["version"]} (build {build})";
        if (!download) { State = "idle"; return; }
        await DownloadAsync(latest);
    }

    private async Task DownloadAsync(JsonObject l)
    {
        var root = InstallRoot();
        if (root == null)
        {
            // Bản phát triển (dotnet run) — không tự cài, chỉ báo.
            State = "idle"; Message += " – bản chạy thử không tự cài, hãy dùng bộ cài"; return;
        }
        State = "downloading"; Progress = 0;
        var ver = l["version"]!.ToString();
        var sha = l["sha256"]!.ToString();
        var sig = l["signature"]!.ToString();
        var build = l["build"]!.GetValue<int>();
        // The signature covers the hash before anything is downloaded, so unsigned metadata never
        // starts a download. After that, the file is trusted only if its hash equals this signed
        // value.
        if (!VerifySig(AppInfo.AppId, AppInfo.Platform, ver, build, sha, sig))
            throw new InvalidOperationException("Chữ ký Hub không hợp lệ – từ chối gói cập nhật");
        var file = Path.Combine(_p.Updates, $"{AppInfo.AppId}-{ver}-{build}.zip");
        // A cached zip from an earlier run is reused only if its hash still matches. Otherwise it
        // is downloaded again.
        if (!File.Exists(file) || await ShaFile(file) != sha)
        {
            var u = new Uri(new Uri(AppInfo.HubBase), l["url"]!.ToString());
            using var resp = await _http.GetAsync(u, HttpCompletionOption.ResponseHeadersRead);
            resp.EnsureSuccessStatusCode();
            // The header length is used if present, then the advertised size. With 0, progress
            // stays at 0 instead of dividing by zero.
            var total = resp.Content.Headers.ContentLength ?? l["size"]?.GetValue<long>() ?? 0;
            // Data is written to a .part file and moved into place only after the hash matches, so
            // the final name never holds unverified bytes.
            var tmp = file + ".part";
            await using (var fs = File.Create(tmp))
            await using (var st = await resp.Content.ReadAsStreamAsync())
            {
                var buf = new byte[65536]; long got = 0; int n;
                while ((n = await st.ReadAsync(buf)) > 0)
                {
                    await fs.WriteAsync(buf.AsMemory(0, n));
                    got += n;
                    // For example, 30 MB received of 120 MB gives 25.
                    if (total > 0) Progress = (int)(got * 100 / total);
                    // The hard 600 MB cap stops an endless or oversized stream before it fills the
                    // disk.
                    if (got > 600_000_000) throw new InvalidOperationException("Gói cập nhật quá lớn bất thường");
                }
            }
            if (await ShaFile(tmp) != sha)
            {
                File.Delete(tmp);
                throw new InvalidOperationException("Gói tải về lệch SHA-256 với bản Hub đã ký – đã huỷ");
            }
            File.Move(tmp, file, true);
        }
        var dest = Path.Combine(root, "app-" + ver);
        var stage = dest + ".staging";
        // A leftover staging folder from a failed run is removed first, because extraction fails
        // if files already exist.
        if (Directory.Exists(stage)) Directory.Delete(stage, true);
        ZipFile.ExtractToDirectory(file, stage);
        // Gói có thể chứa 1 thư mục gốc — bóc ra.
        var src = Directory.GetDirectories(stage).Length == 1 && Directory.GetFiles(stage).Length == 0
            ? Directory.GetDirectories(stage)[0] : stage;
        if (!File.Exists(Path.Combine(src, AppInfo.ExeName)))
            throw new InvalidOperationException("Gói cập nhật thiếu " + AppInfo.ExeName);
        // A previous extraction of the same version is replaced. The running version has a
        // different folder name, so it is untouched.
        if (Directory.Exists(dest)) Directory.Delete(dest, true);
        Directory.Move(src, dest);
        if (Directory.Exists(stage)) Directory.Delete(stage, true);
        ReadyDir = dest; State = "ready"; Progress = 100;
        Message = "Bản " + ver + " đã tải và kiểm tra chữ ký – sẽ chuyển khi không có phiên quay";
        Log.W(Message);
        await Report("downloaded", ver);
        TryApply();
    }

    /// <summary>Chuyển sang bản mới nếu không đang quay. force=true bỏ qua kiểm
    /// tra phiên quay.</summary>
    public void TryApply(bool force = false)
    {
        if (State != "ready" || ReadyDir == null) return;
        // Without force, nothing switches while IsBusy reports an active recording. A missing
        // IsBusy counts as not busy.
        if (!force && (IsBusy?.Invoke() ?? false)) return;
        State = "applying";
        var root = Path.GetDirectoryName(ReadyDir)!;
        // current.txt holds only the folder name, e.g. "app-1.2.0". InstallRoot needs this file to
        // exist.
        // If the pointer can't be written, the update stays ready and the next try writes it again.
        try { File.WriteAllText(Path.Combine(root, "current.txt"), Path.GetFileName(ReadyDir)); }
        catch (Exception ex) { State = "ready"; Message = ex.Message; return; }
        _ = Report("applied", Latest?["version"]?.ToString());
        Log.W("Chuyển sang " + ReadyDir);
        OnApply?.Invoke(Path.Combine(ReadyDir, AppInfo.ExeName));
    }
    public Func<bool>? IsBusy;

    /// <summary>Dọn các bản cũ, giữ hiện tại + 1 gần nhất.</summary>
    public static void Prune()
    {
        var root = InstallRoot();
        if (root == null) return;
        try
        {
            var cur = File.ReadAllText(Path.Combine(root, "current.txt")).Trim();
            // Staging folders are excluded, and the rest are sorted newest-created first.
            var dirs = Directory.GetDirectories(root, "app-*")
                .Where(d => !d.EndsWith(".staging")).Select(d => new DirectoryInfo(d))
                .OrderByDescending(d => d.CreationTimeUtc).ToList();
            // The current version is skipped, then the newest remaining folder is kept for
            // rollback. All others are deleted, and per-folder failures are ignored.
            foreach (var d in dirs.Where(d => d.Name != cur).Skip(1))
            {
                try { d.Delete(true); } catch { }
            }
        }
        catch { }
    }

    public static bool VerifySig(string app, string pf, string ver, int build, string sha, string sigB64)
    {
        try
        {
            var der = Convert.FromBase64String(AppInfo.HubPubKeySpki);
            // The raw Ed25519 key is the last 32 bytes of the DER public-key structure, so it is
            // read from offset der.Length - 32.
            var pub = new Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters(der, der.Length - 32);
            var signer = new Org.BouncyCastle.Crypto.Signers.Ed25519Signer();
            signer.Init(false, pub);
            // The signed message is the fields joined by "|", e.g.
            // "recorder|win-x64|1.2.0|101|<sha>". The Hub must sign exactly this string.
            var msg = System.Text.Encoding.UTF8.GetBytes(string.Join("|", app, pf, ver, build, sha));
            signer.BlockUpdate(msg, 0, msg.Length);
            // Any failure, such as malformed base64, counts as an invalid signature rather than an
            // error.
            return signer.VerifySignature(Convert.FromBase64String(sigB64));
        }
        catch { return false; }
    }

    private static async Task<string> ShaFile(string f)
    {
        await using var s = File.OpenRead(f);
        var h = await System.Security.Cryptography.SHA256.HashDataAsync(s);
        // Lowercase hex, because the comparison with the Hub's sha256 is an exact string match.
        return Convert.ToHexString(h).ToLowerInvariant();
    }

    public async Task Report(string ev, string? ver)
    {
        // Reporting is best effort, so failures never affect the update itself.
        try
        {
            await _http.PostAsJsonAsync(AppInfo.HubBase + "/api/v1/updates/report", new
            {
                app = AppInfo.AppId, device = _device, @event = ev, version = ver ?? AppInfo.Version, platform = AppInfo.Platform,
            });
        }
        catch { }
    }
}
