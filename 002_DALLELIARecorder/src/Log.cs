namespace DALLELIA.Recorder;

/// <summary>Nhật ký chạy: mỗi ngày một tệp trong logs/. Chưa Init thì bỏ qua.</summary>
public static class Log
{
    private static readonly object L = new();
    private static string? _dir;

    public static void Init(Paths p) => _dir = p.Logs;

    public static void W(string line)
    {
        if (_dir is not { } dir) return;
        try { lock (L) File.AppendAllText(Path.Combine(dir, $"recorder-{DateTime.Now:yyyyMMdd}.log"), $"{DateTime.Now:HH:mm:ss.fff} {line}\n"); }
        catch { /* nhật ký không được làm hỏng việc quay */ }
    }
}
