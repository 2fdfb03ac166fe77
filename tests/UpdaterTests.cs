/*
 * Tests the Updater against a local hub stub. A check reports up to date and then a newer packaged
 * build, a failed check ends in error and a later check recovers, and VerifySig rejects foreign
 * signatures. Each check test builds its package files in temp folders and sets DALLELIA_REC_HUB
 * to the stub before checking.
 */
using System.IO.Compression;
using System.Text;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace DALLELIA.Recorder.Tests;

public class UpdaterTests
{
    [Fact]
    public async Task Check_against_the_hub_reports_up_to_date_or_a_newer_build()
    {
        var dir = TestHost.Temp();
        var port = TestHost.FreePort();
        await using var hub = HubStub.Create(dir, $"http://127.0.0.1:{port}");
        await hub.StartAsync();
        Environment.SetEnvironmentVariable("DALLELIA_REC_HUB", $"http://127.0.0.1:{port}");
        var u = new Updater(new Paths(TestHost.Temp()), () => new Settings(), "PRC-TEST-000000");

        // No package is in the stub's folder yet, and the check reports up to date with the
        // running AppInfo.Version in its message.
        await u.CheckAsync(download: true);
        Assert.Equal("uptodate", u.State);
        Assert.Equal("Đang dùng bản mới nhất " + AppInfo.Version, u.Message);

        Package(dir, "1.0.0", 100);
        await u.CheckAsync(download: true);
        Assert.Equal("uptodate", u.State);

        // Adding a 1.1.0 build 101 package turns the result into idle rather than uptodate, with a
        // message naming that version and build.
        Package(dir, "1.1.0", 101);
        await u.CheckAsync(download: true);
        Assert.Equal("idle", u.State);
        Assert.Equal("Có bản 1.1.0 (build 101) – bản chạy thử không tự cài, hãy dùng bộ cài", u.Message);
    }

    [Fact]
    public async Task A_failed_check_ends_in_error_and_a_later_check_runs_again()
    {
        var dir = TestHost.Temp();
        var port = TestHost.FreePort();
        var u = new Updater(new Paths(TestHost.Temp()), () => new Settings(), "PRC-TEST-000000");
        // The updater is pointed at a freshly released port instead of the stub's port, so the
        // first check fails.
        Environment.SetEnvironmentVariable("DALLELIA_REC_HUB", $"http://127.0.0.1:{TestHost.FreePort()}");
        await Assert.ThrowsAnyAsync<Exception>(() => u.CheckAsync(download: true));
        Assert.Equal("error", u.State);
        Assert.False(string.IsNullOrEmpty(u.Message));

        await using var hub = HubStub.Create(dir, $"http://127.0.0.1:{port}");
        await hub.StartAsync();
        Environment.SetEnvironmentVariable("DALLELIA_REC_HUB", $"http://127.0.0.1:{port}");
        // The same Updater instance checks again after the error and reaches uptodate.
        await u.CheckAsync(download: true);
        Assert.Equal("uptodate", u.State);
    }

    private static void Package(string dir, string version, int build)
    {
        // Names the zip recorder-win-x64-<version>-<build>.zip and gives it a single
        // DALLELIA-Recorder.exe entry whose content is the version string.
        using var z = ZipFile.Open(Path.Combine(dir, $"recorder-win-x64-{version}-{build}.zip"), ZipArchiveMode.Create);
        using var w = new StreamWriter(z.CreateEntry("DALLELIA-Recorder.exe").Open());
        w.Write(version);
    }

    [Fact]
    public void VerifySig_refuses_a_signature_the_hub_key_did_not_make()
    {
        var gen = new Ed25519KeyPairGenerator();
        gen.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var s = new Ed25519Signer();
        s.Init(true, (Ed25519PrivateKeyParameters)gen.GenerateKeyPair().Private);
        // Signs the fields passed to VerifySig below, joined by pipes, with a freshly generated
        // key instead of the hub's.
        var msg = Encoding.UTF8.GetBytes("recorder|win-x64|1.1.0|101|" + new string('a', 64));
        s.BlockUpdate(msg, 0, msg.Length);
        var sig = Convert.ToBase64String(s.GenerateSignature());
        Assert.False(Updater.VerifySig("recorder", "win-x64", "1.1.0", 101, new string('a', 64), sig));
        // A non-base64 signature yields false instead of throwing.
        Assert.False(Updater.VerifySig("recorder", "win-x64", "1.1.0", 101, new string('a', 64), "not base64"));
    }
}
