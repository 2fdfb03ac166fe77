// Stand-in for the Hub update service, which can't be had here. It serves the update packages held
// in one folder, named <app>-<platform>-<version>-<build>.zip with the Hub's signature, when there
// is one, in a .sig file beside the zip. It signs nothing: the Hub's private key is not ours.
// Start: dotnet run --project stubs/hub -- <package folder> [http://127.0.0.1:8770]
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace DALLELIA.Recorder;

public static class HubStub
{
    public static async Task Main(string[] args)
    {
        var app = Create(args.Length > 0 ? args[0] : ".", args.Length > 1 ? args[1] : "http://127.0.0.1:8770");
        await app.RunAsync();
    }

    public static WebApplication Create(string dir, string url)
    {
        dir = Path.GetFullPath(dir);
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.MapGet("/api/v1/updates/check", (string app, string platform) =>
        {
            var best = Directory.GetFiles(dir, $"{app}-{platform}-*.zip")
                .Select(f => (file: f, name: Path.GetFileNameWithoutExtension(f)[(app.Length + platform.Length + 2)..]))
                .Select(x => (x.file, version: x.name[..Math.Max(0, x.name.LastIndexOf('-'))], build: int.TryParse(x.name[(x.name.LastIndexOf('-') + 1)..], out var b) ? b : -1))
                .Where(x => x.build >= 0 && x.version.Length > 0)
                .OrderByDescending(x => x.build).FirstOrDefault();
            if (best.file == null) return Results.Json(new { latest = (object?)null });
            using var fs = File.OpenRead(best.file);
            var sig = Path.ChangeExtension(best.file, ".sig");
            return Results.Json(new { latest = new
            {
                version = best.version, build = best.build, url = "/packages/" + Uri.EscapeDataString(Path.GetFileName(best.file)),
                sha256 = Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant(), size = new FileInfo(best.file).Length,
                signature = File.Exists(sig) ? File.ReadAllText(sig).Trim() : ""
            } });
        });
        app.MapGet("/packages/{name}", (string name) =>
        {
            var f = Path.Combine(dir, Path.GetFileName(name));
            return f.EndsWith(".zip") && File.Exists(f) ? Results.File(f, "application/zip") : Results.NotFound();
        });
        app.MapPost("/api/v1/updates/report", async (HttpContext ctx) =>
        {
            var report = await JsonNode.ParseAsync(ctx.Request.Body);
            lock (dir) File.AppendAllText(Path.Combine(dir, "reports.jsonl"), report?.ToJsonString() + "\n");
            return Results.Json(new { ok = true });
        });
        return app;
    }
}
