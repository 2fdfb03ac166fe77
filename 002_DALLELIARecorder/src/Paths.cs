/*
 * Holds the data directory and the fixed file and folder names inside it, and creates a
 * per-machine device id on first use.
 */
namespace DALLELIA.Recorder;

/// <summary>Đường dẫn dùng chung.</summary>
public sealed class Paths
{
    public string Data { get; }
    /// <summary>
    /// Updates, Logs and Temp create their folder on every access through Dir; the file properties
    /// only build paths under Data, which the constructor creates.
    /// </summary>
    public string Updates => Dir(Path.Combine(Data, "updates"));
    public string Audit => Path.Combine(Data, "audit.jsonl");
    public string Index => Path.Combine(Data, "recordings.jsonl");
    public string SettingsFile => Path.Combine(Data, "settings.json");
    public string DeviceIdFile => Path.Combine(Data, "device.id");
    public string DeviceKeyFile => Path.Combine(Data, "device.key");
    public string ApiFile => Path.Combine(Data, "api.json");
    public string Logs => Dir(Path.Combine(Data, "logs"));
    public string Temp => Dir(Path.Combine(Data, "tmp"));
    public Paths(string? data = null)
    {
        Data = data ?? (OperatingSystem.IsWindows()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DALLELIA", "Recorder")
            : Path.Combine(Path.GetTempPath(), "dallelia-recorder"));
        Directory.CreateDirectory(Data);
    }
    private static string Dir(string p) { Directory.CreateDirectory(p); return p; }
    // Thư mục mặc định: Recorder ghi MÀN HÌNH nên mặc định ở Videos.
    public static string DefaultOutput() => OperatingSystem.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos), "DALLELIA Recorder")
        : Path.Combine(Path.GetTempPath(), "dallelia-recorder-videos");
    public string DeviceId()
    {
        // Once written, the stored id is reused after trimming, so it stays the same across runs.
        if (File.Exists(DeviceIdFile)) return File.ReadAllText(DeviceIdFile).Trim();
        var host = Environment.MachineName.ToUpperInvariant().Replace(' ', '-');
        // For example, machine name "my pc" becomes "MY-PC", capped at 12 characters, giving
        // "PRC-MY-PC-" followed by the first 6 hex characters of a new Guid.
        var id = "PRC-" + host[..Math.Min(12, host.Length)] + "-" + Convert.ToHexString(Guid.NewGuid().ToByteArray())[..6];
        File.WriteAllText(DeviceIdFile, id);
        return id;
    }
}
