/*
 * Manages the recorder's licence certificate. A fingerprint derived from the Windows MachineGuid
 * and the machine name identifies the device, and server certificates are accepted only when their
 * Ed25519 signature verifies against the embedded public key and their device matches that
 * fingerprint. Accepted certificates and the last check time persist to license.json in the data
 * folder and are reloaded at construction. StartAsync requests a trial when no certificate exists,
 * then a background loop wakes hourly, contacting the server for a held certificate only after 24
 * hours. Status summarises the state for callers, with the code masked.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.Win32;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace DALLELIA.Recorder;

/// <summary>
/// Fields appear in the order Message4 signs them; Exp and Issued stay strings so the signed text
/// is exactly what the server produced.
/// </summary>
public sealed record LicenseCert(string Kind, string Code, string Device, string Exp, string Issued, string Unit, string Sig);

public sealed class LicenseService
{
    private const string PubB64 = "MCowBQYDK2VwAyEA607cY40+XAELIGNJrH7hA5GrQ+w9Gro9JZi/svRhjrU=";
    private static readonly JsonSerializerOptions JO = new() { PropertyNameCaseInsensitive = true };

    public const int TrialDays = 30;
    private readonly Paths _p;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private readonly string _file;
    /// <summary>
    /// Serialises Save, which can run from the background loop and from ActivateAsync at the same
    /// time.
    /// </summary>
    private readonly object _l = new();

    public string Fingerprint { get; }
    public LicenseCert? Cert { get; private set; }
    public DateTimeOffset? LastCheck { get; private set; }
    public string? Message { get; private set; }

    public LicenseService(Paths p)
    {
        _p = p;
        _file = Path.Combine(p.Data, "license.json");
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("DALLELIA-Recorder/" + AppInfo.Version);
        Fingerprint = MakeFingerprint();
        Load();
    }

    private static string MakeFingerprint()
    {
        var raw = "";
        try
        {
            if (OperatingSystem.IsWindows())
                raw = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", "")?.ToString() ?? "";
        }
        catch { }
        // Fallback used when not on Windows, or when the registry read failed or returned empty.
        if (raw.Length == 0) raw = "nonwin-" + Environment.MachineName;
        var h = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("DALLELIA-RC|" + raw + "|" + Environment.MachineName.ToUpperInvariant())));
        // Only the first 15 of the 64 uppercase hex chars are used; for example, a hash starting
        // 0A1B2C3D4E5F6A7B8C9D gives PID-0A1B2-C3D4E-5F6A7.
        return $"PID-{h[..5]}-{h.Substring(5, 5)}-{h.Substring(10, 5)}";
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(_file)) return;
            var j = JsonNode.Parse(File.ReadAllText(_file))!;
            var c = j["cert"]?.Deserialize<LicenseCert>(JO);
            // A stored cert that fails its signature or belongs to another fingerprint is ignored,
            // leaving Cert null so StartAsync asks for a trial.
            if (c != null && Verify(c) && c.Device == Fingerprint) Cert = c;
            if (DateTimeOffset.TryParse(j["last_check"]?.ToString(), out var lc)) LastCheck = lc;
        }
        catch { }
    }

    private void Save()
    {
        lock (_l)
        {
            var j = new JsonObject
            {
                ["cert"] = Cert == null ? null : JsonSerializer.SerializeToNode(Cert, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase }),
                ["last_check"] = LastCheck?.ToString("o"),
            };
            // Writes to a temp file and then replaces the real one, so a crash mid-write leaves
            // the previous license.json intact.
            var tmp = _file + ".tmp";
            File.WriteAllText(tmp, j.ToJsonString());
            File.Move(tmp, _file, true);
        }
    }

    /// <summary>
    /// This is the exact pipe-joined text the server signs; any change in field order or separators
    /// breaks verification of every issued cert.
    /// </summary>
    public static string Message4(LicenseCert c) => string.Join("|", "DALLELIA-LIC", "recorder", c.Kind, c.Code, c.Device, c.Exp, c.Issued, c.Unit);

    public static bool Verify(LicenseCert c)
    {
        try
        {
            var pub = Convert.FromBase64String(PubB64);
            var v = new Ed25519Signer();
            // The last 32 bytes of the decoded key are used as the raw Ed25519 public key,
            // skipping any encoding prefix before them.
            v.Init(false, new Ed25519PublicKeyParameters(pub, pub.Length - 32));
            var data = Encoding.UTF8.GetBytes(Message4(c));
            v.BlockUpdate(data, 0, data.Length);
            return v.VerifySignature(Convert.FromBase64String(c.Sig));
        }
        catch { return false; }
    }

    public DateTimeOffset? Expiry => Cert != null && DateTimeOffset.TryParse(Cert.Exp, out var e) ? e : (DateTimeOffset?)null;
    public bool Valid => Expiry is { } e && e > DateTimeOffset.Now && Cert != null;
    /// <summary>
    /// Partial days round up, so 1.2 days remaining shows 2; after expiry the value clamps to 0.
    /// </summary>
    public int DaysLeft => Expiry is { } e ? Math.Max(0, (int)Math.Ceiling((e - DateTimeOffset.Now).TotalDays)) : 0;
    public static readonly int[] Packages = { 1, 3, 6, 12, 24, 36, 72 };

    public object Status() => new
    {
        valid = Valid, kind = Cert?.Kind ?? "none", code = Cert == null ? null : Mask(Cert.Code), unit = Cert?.Unit,
        exp = Cert?.Exp, days_left = DaysLeft, fingerprint = Fingerprint, last_check = LastCheck, message = Message,
        packages = Packages, trial_days = TrialDays,
    };

    /// <summary>
    /// Keeps the first 9 and last 4 chars; a 29-char token becomes 9 chars, an ellipsis and the
    /// last 4.
    /// </summary>
    private static string Mask(string code) => code.Length <= 9 ? code : code[..9] + "…" + code[^4..];

    private JsonObject Info() => new()
    {
        ["host"] = Environment.MachineName,
        ["os"] = Environment.OSVersion.VersionString,
        ["user"] = Environment.UserName,
        ["app_version"] = AppInfo.Version,
        ["build"] = (int)AppInfo.Build,
        ["cpu"] = Environment.ProcessorCount,
    };

    /// <summary>Đăng ký máy + chạy check định kỳ (mỗi giờ; mỗi ngày khi đang có cert).</summary>
    public async Task StartAsync()
    {
        if (Cert == null)
        {
            try { await TrialAsync(); }
            catch (Exception e) { Message = "Chưa kết nối được máy chủ bản quyền: " + e.Message; }
        }
        _ = Task.Run(async () =>
        {
            while (true)
            {
                // A held cert is re-checked at most once per 24 hours even though the loop wakes
                // hourly; without a cert, a trial is retried every hour.
                if (Cert != null && (LastCheck == null || (DateTimeOffset.Now - LastCheck.Value) > TimeSpan.FromHours(24)))
                {
                    try { await CheckAsync(); } catch (Exception e) { Message = "Kiểm tra bản quyền ngoại tuyến: " + e.Message; }
                }
                else if (Cert == null)
                {
                    try { await TrialAsync(); Message = null; } catch (Exception e) { Message = "Chưa kết nối được máy chủ bản quyền: " + e.Message; }
                }
                await Task.Delay(TimeSpan.FromHours(1));
            }
        });
    }

    private async Task<JsonObject> Post(string path, JsonObject body)
    {
        using var r = await _http.PostAsJsonAsync("https://license.example" + path, body);
        var txt = await r.Content.ReadAsStringAsync();
        JsonObject? j = null;
        try { j = JsonNode.Parse(txt) as JsonObject; } catch { }
        // A non-JSON body is reported with its HTTP status, while a JSON error body surfaces its
        // error field as the exception message.
        if (j == null) throw new InvalidOperationException($"máy chủ bản quyền DALLELIA chưa phản hồi đúng (HTTP {(int)r.StatusCode}) – sẽ tự thử lại");
        if (!r.IsSuccessStatusCode) throw new InvalidOperationException(j["error"]?.ToString() ?? $"HTTP {(int)r.StatusCode}");
        return j;
    }

    private bool Accept(JsonObject j)
    {
        var c = j["cert"]?.Deserialize<LicenseCert>(JO);
        if (c == null || !Verify(c)) throw new InvalidOperationException("Chứng thư bản quyền không có chữ ký DALLELIA hợp lệ");
        if (c.Device != Fingerprint) throw new InvalidOperationException("Chứng thư không thuộc máy này");
        // Returns false without saving when a still-valid token cert would be replaced by a trial
        // cert.
        if (Cert?.Kind == "token" && c.Kind == "trial" && Valid) return false; // đã token hợp lệ thì không bị trial thoái cấp
        Cert = c; LastCheck = DateTimeOffset.Now; Message = j["message"]?.ToString();
        Save();
        return true;
    }

    public async Task TrialAsync()
    {
        var j = await Post("/api/v1/applicense/recorder/trial", new JsonObject { ["device"] = Fingerprint, ["info"] = Info() });
        Accept(j);
        Log.W("Bản quyền: dùng thử đến " + Cert?.Exp);
    }

    public async Task<object> ActivateAsync(string code)
    {
        code = (code ?? "").Trim().ToUpperInvariant();
        // Whitespace is removed before matching, so a pasted code split by spaces or line breaks
        // still passes; the accepted shape is PNRC followed by five dash-separated groups of four
        // uppercase letters or digits.
        code = System.Text.RegularExpressions.Regex.Replace(code, @"\s+", ""); // bỏ dấu trắng do copy/dán
        if (!System.Text.RegularExpressions.Regex.IsMatch(code, @"^PNRC(-[0-9A-Z]{4}){5}$"))
            throw new InvalidOperationException("Mã token không đúng dạng PNRC-XXXX-XXXX-XXXX-XXXX-XXXX (DALLELIA cấp qua Evsalin)");
        var j = await Post("/api/v1/applicense/recorder/activate", new JsonObject { ["code"] = code, ["device"] = Fingerprint, ["info"] = Info() });
        Accept(j);
        Log.W("Bản quyền: kích hoạt token " + Mask(code) + " đến " + Cert?.Exp);
        return Status();
    }

    public async Task CheckAsync()
    {
        if (Cert == null) return;
        var j = await Post("/api/v1/applicense/recorder/check", new JsonObject
        {
            ["code"] = Cert.Code, ["kind"] = Cert.Kind, ["device"] = Fingerprint, ["info"] = Info(),
        });
        // Revocation drops the cert and saves, so the next loop iteration requests a trial
        // instead.
        if (j["status"]?.ToString() == "revoked")
        {
            Cert = null; LastCheck = DateTimeOffset.Now; Message = "Token đã bị DALLELIA thu hồi – liên hệ DALLELIA";
            Save();
            return;
        }
        // A response without a cert only refreshes LastCheck, which postpones the next server
        // check by 24 hours.
        if (j["cert"] != null) Accept(j);
        else { LastCheck = DateTimeOffset.Now; Save(); }
    }
}
