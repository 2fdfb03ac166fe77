/*
 * Runs a single-instance tray recorder process. A launch first hands itself off to the version
 * folder named in the install root's current.txt when this copy is not that one; otherwise a named
 * mutex decides whether this process becomes the host or merely opens the window of the one
 * already running. The host process starts the local web host, builds the tray menu around its
 * Studio, License, Settings and Updater, and blocks in the WinForms message loop until Exit. When
 * an update is applied, the host is stopped and the mutex released before the new executable
 * starts, so the new process can claim the mutex itself.
 */
using System.Diagnostics;
using System.Windows.Forms;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DALLELIA.Recorder.Win
{
    static class Program {
        static RecorderHost _host;
        static NotifyIcon _tray;
        /// <summary>
        /// Kept in a static field so the named mutex handle stays open for the whole life of the
        /// process.
        /// </summary>
        static System.Threading.Mutex _mutex;

        [STAThread]
        static int Main(string[] args)
        {
            // Forward passes --no-forward to the child, so the forwarded copy never forwards
            // again.
            if (!args.Contains("--no-forward") && Forward(args)) return 0;
            // The Local\ prefix scopes the name to the current session; first is false when
            // another process already created it.
            _mutex = new System.Threading.Mutex(true, @"Local\DALLELIA-Recorder", out var first);
            if (!first) {
                // A second instance has no host, so it uses fresh Settings and assumes the running
                // instance listens on AppInfo.Port; with --background it opens nothing.
                if (!args.Contains("--background")) OpenWindow(new Settings(), $"http://127.0.0.1:{AppInfo.Port}/");
                return 0;
            }
            ApplicationConfiguration.Initialize();
            var web = Path.Combine(AppContext.BaseDirectory, "web");
            _host = new RecorderHost();
            // Startup is awaited synchronously; any failure shows a port-conflict hint and exits
            // with code 2.
            try { _host.StartAsync(web).GetAwaiter().GetResult(); }
            catch (Exception ex) {
                Log.W("Không khởi động được: " + ex);
                MessageBox.Show("DALLELIA Recorder không khởi động được:\n" + ex.Message
                    + $"\n\nCổng {AppInfo.Port} có thể đang bị ứng dụng khác dùng.", "DALLELIA Recorder",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 2;
            }
            Updater.Prune();
            // The host is stopped first to free the port, and the mutex is disposed before launch.
            // --no-forward skips the current.txt redirect, and --after-update forces the window
            // open despite --background. Environment.Exit then ends this process without going
            // through the message loop.
            _host.Updater.OnApply = exe => {
                Log.W("Khởi động bản mới: " + exe);
                _tray?.ShowBalloonTip(4000, "DALLELIA Recorder", "Đang chuyển sang phiên bản mới…", ToolTipIcon.Info);
                _ = Task.Run(async () => {
                    await _host.StopAsync();
                    _mutex?.Dispose();
                    Process.Start(new ProcessStartInfo(exe, "--no-forward --after-update --background") {
                        UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) });
                    Environment.Exit(0);
                });
            };

            _tray = new NotifyIcon { Icon = LoadIcon(), Visible = true, Text = "DALLELIA Recorder " + AppInfo.Version,
                ContextMenuStrip = new ContextMenuStrip() };
            _tray.ContextMenuStrip.Items.Add("Mở DALLELIA Recorder", null, (_, _) => OpenWindow(_host.Settings, _host.Url));
            // A check failure is shown as a warning balloon; otherwise the updater's message is
            // shown, or empty text when it is null.
            _tray.ContextMenuStrip.Items.Add("Kiểm tra cập nhật", null, async (_, _) => {
                try { await _host.Updater.CheckAsync(true); }
                catch (Exception x) { _tray.ShowBalloonTip(4000, "DALLELIA Recorder", x.Message, ToolTipIcon.Warning); return; }
                _tray.ShowBalloonTip(4000, "DALLELIA Recorder", _host.Updater.Message ?? "", ToolTipIcon.Info);
            });
            var quick = new ToolStripMenuItem("Quay nhanh màn hình chính");
            // Toggles recording: stops when busy, opens the window instead when the license is
            // invalid outside simulation, else records the display flagged "main". If none is
            // flagged, the source id and name are null.
            quick.Click += async (_, _) => {
                try
                {
                    if (_host.Studio.Busy) { await _host.Studio.StopAsync("Dừng từ khay hệ thống"); return; }
                    if (!_host.License.Valid && !_host.Settings.Simulation)
                        { OpenWindow(_host.Settings, _host.Url); return; }
                    var screens = (await _host.Studio.Engine.ListAsync())["displays"] as JsonArray;
                    var main = screens?.OfType<JsonObject>().FirstOrDefault(x => x["main"]?.GetValue<bool>() == true);
                    await _host.Studio.StartAsync(new StartRequest("manual", "Quay nhanh", "", "",
                        new JsonObject { ["type"] = "display", ["id"] = main?["id"]?.ToString(), ["name"] = main?["name"]?.ToString() }, "tray"));
                }
                catch (Exception x) { _tray.ShowBalloonTip(4000, "DALLELIA Recorder", x.Message, ToolTipIcon.Warning); }
            };
            _tray.ContextMenuStrip.Items.Add(quick);
            // The label is refreshed each time the menu opens, so it always matches the current
            // Busy state.
            _tray.ContextMenuStrip.Opening += (_, _) => {
                quick.Text = _host.Studio.Busy ? "■ Dừng quay" : "● Quay nhanh màn hình chính";
            };
            // A WinForms timer, so the tooltip updates on the UI thread once per second; an
            // Elapsed of 3725 seconds shows as 01:02:05.
            var tip = new System.Windows.Forms.Timer { Interval = 1000 };
            tip.Tick += (_, _) => {
                var s = _host.Studio.Current;
                var t = _host.Studio.Busy && s != null
                    ? $"● Đang quay {TimeSpan.FromSeconds(s.Elapsed):hh\\:mm\\:ss} · {s.Title}"
                    : "DALLELIA Recorder " + AppInfo.Version;
                // Truncated to 63 characters to stay within the tray tooltip length limit.
                _tray.Text = t.Length > 63 ? t[..63] : t;
            };
            tip.Start();
            _tray.ContextMenuStrip.Items.Add("Mở thư mục video", null, (_, _) =>
                Process.Start(new ProcessStartInfo("explorer.exe", _host.Settings.Output) { UseShellExecute = true }));
            _tray.ContextMenuStrip.Items.Add("Mở thư mục nhật ký", null, (_, _) =>
                Process.Start(new ProcessStartInfo("explorer.exe", _host.P.Logs) { UseShellExecute = true }));
            _tray.ContextMenuStrip.Items.Add(new ToolStripSeparator());
            _tray.ContextMenuStrip.Items.Add("Thoát", null, (_, _) => Exit());
            _tray.DoubleClick += (_, _) => OpenWindow(_host.Settings, _host.Url);

            // With --after-update the window opens even though --background is also passed.
            if (!args.Contains("--background") || args.Contains("--after-update")) OpenWindow(_host.Settings, _host.Url);
            // Bounded, exception-swallowing stop so shutdown cannot hang here.
            Application.ApplicationExit += (_, _) => { try { _host.StopAsync().Wait(4000); } catch { } };
            // Runs without a main form; the loop ends only when Application.Exit is called.
            Application.Run();
            return 0;
        }

        static void Exit()
        {
            // While recording, quitting needs confirmation because stopping saves the current
            // recording.
            if (_host?.Busy == true && MessageBox.Show("Đang quay. Thoát sẽ dừng và lưu bản quay hiện tại. Vẫn thoát?",
                "DALLELIA Recorder", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Hidden first so the icon does not linger in the tray while the host stops.
            if (_tray != null) _tray.Visible = false;
            try { _host?.StopAsync().Wait(5000); } catch { }
            Application.Exit();
        }

        static System.Drawing.Icon LoadIcon()
        {
            try
            {
                // A missing or unreadable embedded icon falls back to the system shield icon.
                using var st = typeof(Program).Assembly.GetManifestResourceStream("DALLELIA.Recorder.Win.dallelia-recorder.ico");
                if (st != null) return new System.Drawing.Icon(st);
            }
            catch { }
            return System.Drawing.SystemIcons.Shield;
        }

        /// <summary>
        /// Returns true only when another copy was started and the caller should exit; any error,
        /// such as a missing current.txt, returns false and this copy runs. Example: running from
        /// root\a with current.txt reading "b" starts root\b\ plus AppInfo.ExeName.
        /// </summary>
        static bool Forward(string[] args)
        {
            try
            {
                var root = Updater.InstallRoot();
                if (root == null) return false;
                var current = File.ReadAllText(Path.Combine(root, "current.txt")).Trim();
                // BaseDirectory ends with a separator; without TrimEnd, Name would be empty.
                var me = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Name;
                if (string.Equals(current, me, StringComparison.OrdinalIgnoreCase)) return false;
                var exe = Path.Combine(root, current, AppInfo.ExeName);
                if (!File.Exists(exe)) return false;
                var start = new ProcessStartInfo(exe) {
                    UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) };
                start.ArgumentList.Add("--no-forward");
                foreach (var a in args) start.ArgumentList.Add(a);
                Process.Start(start);
                return true;
            }
            catch { return false; }
        }

        public static void OpenWindow(Settings s, string url)
        {
            // Edge is searched for under Program Files (x86), Program Files, then Local AppData,
            // in that order.
            var edge = new[] {
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) }
                .Select(x => Path.Combine(x, "Microsoft", "Edge", "Application", "msedge.exe"))
                .FirstOrDefault(File.Exists);
            try
            {
                if (edge != null)
                {
                    // A separate user-data directory keeps the app window apart from the user's
                    // own browser profile.
                    var profile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DALLELIA", "Recorder", "window");
                    Process.Start(new ProcessStartInfo(edge) { UseShellExecute = false, ArgumentList =
                        { "--app=" + url, "--user-data-dir=" + profile, "--no-first-run", "--no-default-browser-check",
                          "--disable-features=Translate", "--window-size=1440,900" } });
                    return;
                }
            }
            catch (Exception ex) { Log.W("Không mở được Edge: " + ex.Message); }
            // Reached when Edge is not found or fails to start; the shell opens the URL in the
            // default browser.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
    }
}
