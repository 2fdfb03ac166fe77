/*
 * Holds the recording settings saved as settings.json, with property names mapped to snake_case
 * (KioskKeepDays becomes "kiosk_keep_days"). Load reads the file and runs it through Clean, and
 * falls back to defaults when the file is missing or unreadable. Save writes a temporary file and
 * then moves it over the real one.
 */
using System.Text.Json;

namespace DALLELIA.Recorder;

/// <summary>Cấu hình quay (settings.json, tên trường snake_case như API).</summary>
public sealed class Settings
{
    public string Output { get; set; } = Paths.DefaultOutput();
    public bool Simulation { get; set; }
    public int Fps { get; set; } = 30;
    public string Quality { get; set; } = "high";                 // low|medium|high
    public bool Hardware { get; set; } = true;
    public bool H265 { get; set; }
    public bool SystemAudio { get; set; } = true;
    public string? Mic { get; set; }                               // mã thiết bị từ danh sách nguồn, null = tắt
    public string? Camera { get; set; }
    public string CameraCorner { get; set; } = "br";               // tl|tr|bl|br
    public bool Cursor { get; set; } = true;
    public bool Clicks { get; set; } = true;
    public bool Badge { get; set; } = true;
    public string DonVi { get; set; } = "";
    public int MinFreeGb { get; set; } = 2;
    public int MaxMinutes { get; set; } = 240;
    public int KioskKeepDays { get; set; }                         // 0 = giữ mãi
    public bool AutoUpdate { get; set; } = true;

    private static readonly JsonSerializerOptions J = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, WriteIndented = true };

    public static Settings Load(Paths p)
    {
        // A file containing just JSON null deserializes to null, which becomes a default instance.
        // A parse error is logged and falls through to the defaults below.
        try { if (File.Exists(p.SettingsFile)) return (JsonSerializer.Deserialize<Settings>(File.ReadAllText(p.SettingsFile), J) ?? new()).Clean(); }
        catch (Exception e) { Log.W("Cấu hình hỏng, dùng mặc định: " + e.Message); }
        return new();
    }

    public void Save(Paths p)
    {
        // Writing to .tmp and then moving it with overwrite means an interrupted write leaves the
        // previous settings.json untouched.
        var tmp = p.SettingsFile + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, J));
        File.Move(tmp, p.SettingsFile, true);
    }

    /// <summary>
    /// Normalizes in place and returns this so it can be chained after deserialization. Bad values
    /// are corrected, never rejected: fps 1000 becomes 60, kiosk_keep_days -3 becomes 0, quality
    /// "ultra" becomes "high", and a blank output becomes the default folder.
    /// </summary>
    public Settings Clean()
    {
        Output = string.IsNullOrWhiteSpace(Output) ? Paths.DefaultOutput() : Output.Trim();
        Fps = Math.Clamp(Fps, 5, 60);
        if (Quality is not ("low" or "medium" or "high")) Quality = "high";
        if (CameraCorner is not ("tl" or "tr" or "bl" or "br")) CameraCorner = "br";
        // A blank device id becomes null, which means the device is off.
        Mic = string.IsNullOrWhiteSpace(Mic) ? null : Mic;
        Camera = string.IsNullOrWhiteSpace(Camera) ? null : Camera;
        // Deserializing "don_vi": null can leave this null despite the initializer, so it is
        // coalesced before trimming.
        DonVi = (DonVi ?? "").Trim();
        MinFreeGb = Math.Clamp(MinFreeGb, 0, 500);
        MaxMinutes = Math.Clamp(MaxMinutes, 1, 1440);
        KioskKeepDays = Math.Clamp(KioskKeepDays, 0, 3650);
        return this;
    }
}
