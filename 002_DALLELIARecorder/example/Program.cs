using System.Runtime.InteropServices;
using DALLELIA.Recorder;

// Khởi động host không có khay hệ thống: dotnet run -- [thư mục dữ liệu] [cổng]
var host = new RecorderHost(args.Length > 0 ? args[0] : null, args.Length > 1 ? int.Parse(args[1]) : AppInfo.Port);
await host.StartAsync(Path.Combine(AppContext.BaseDirectory, "web"));
Console.WriteLine($"{AppInfo.Name} {AppInfo.Version} · dữ liệu {host.P.Data}");
Console.WriteLine("Giao diện: " + host.Url + "  (Ctrl+C để dừng)");
var quit = new TaskCompletionSource();
void Stop(PosixSignalContext c) { c.Cancel = true; quit.TrySetResult(); }
using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
await quit.Task;
await host.StopAsync();
