using System.Reflection;

namespace DALLELIA.Recorder;

public static class AppInfo
{
    public const string AppId = "recorder";            // ứng dụng tự định danh khi register (cap bind)
    public const string Platform = "win-x64";
    public const string Name = "DALLELIA Recorder";
    public const string ExeName = "DALLELIA-Recorder.exe";
    /// <summary>
    /// The build number must grow with every release, because update checks compare it as a number.
    /// </summary>
    public const int Build = 100;                      // số tăng dần để Hub so sánh cập nhật
    public static string HubBase => Environment.GetEnvironmentVariable("DALLELIA_REC_HUB") is { Length: > 0 } h ? h : "https://hub.example";
    public const string HubPubKeySpki = "MCowBQYDK2VwAyEA607cY40+XAELIGNJrH7hA5GrQ+w9Gro9JZi/svRhjrU=";
    /// <summary>
    /// The port is also part of the base URL shown in View, so changing it moves the external API
    /// address.
    /// </summary>
    public const int Port = 8769;                      // 8768 = Mail UI; Recorder chọn 8769
    public static string Version => typeof(AppInfo).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "1.0.0";
}
