/*
 * Keeps one Ed25519 signing key per machine: the constructor loads the 32-byte seed from the
 * device key file, unwrapping it with DPAPI on Windows, or generates and stores a new one when the
 * file is absent, unreadable or the wrong size. The derived public key and a short key id are
 * exposed, and Sign produces base64 signatures. The static Verify, Message and FileSha256 helpers
 * let callers build and check signed manifests without an instance.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

namespace DALLELIA.Recorder;

/// <summary>Khoá ký ED25519 gắn với MÁY NÀY. Private key bảo vệ bằng DPAPI (Windows).</summary>
public sealed class DeviceSigner
{
    /// <summary>
    /// Extra entropy given to both Protect and Unprotect; if it changed, existing key files would
    /// fail to unwrap, and the constructor would treat them as broken and replace them.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DALLELIA-Recorder-device-key-v1");
    private readonly Ed25519PrivateKeyParameters _priv;
    public string PublicKey { get; }   // base64
    public string KeyId { get; }       // hex lowercase 16

    public DeviceSigner(Paths p)
    {
        byte[]? seed = null;
        if (File.Exists(p.DeviceKeyFile))
        {
            try { seed = Unwrap(File.ReadAllBytes(p.DeviceKeyFile)); }
            catch (Exception e) { Log.W("Khoá máy hỏng, sinh khoá mới: " + e.Message); }
        }
        // A wrong-length seed counts as missing, so a corrupt file yields a fresh key and
        // therefore a different KeyId.
        if (seed == null || seed.Length != 32)
        {
            var gen = new Ed25519KeyPairGenerator();
            gen.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
            var kp = gen.GenerateKeyPair();
            seed = ((Ed25519PrivateKeyParameters)kp.Private).GetEncoded();
            File.WriteAllBytes(p.DeviceKeyFile, Wrap(seed));
            Log.W("Đã sinh khoá ký mới cho máy");
        }
        _priv = new Ed25519PrivateKeyParameters(seed, 0);
        var pub = _priv.GeneratePublicKey().GetEncoded();
        PublicKey = Convert.ToBase64String(pub);
        // KeyId is the first 16 hex chars (8 bytes) of SHA-256 over the 32-byte public key,
        // lowercased.
        KeyId = Convert.ToHexString(SHA256.HashData(pub))[..16].ToLowerInvariant();
    }

    private static byte[] Wrap(byte[] b)
    {
        // DPAPI wrapping happens only on Windows, with machine scope rather than per-user; on
        // other systems the bytes pass through unchanged.
        if (!OperatingSystem.IsWindows()) return b;
        return ProtectedData.Protect(b, Entropy, DataProtectionScope.LocalMachine);
    }

    private static byte[] Unwrap(byte[] b)
    {
        if (!OperatingSystem.IsWindows()) return b;
        return ProtectedData.Unprotect(b, Entropy, DataProtectionScope.LocalMachine);
    }

    public string Sign(string message)
    {
        var s = new Ed25519Signer();
        s.Init(true, _priv);
        var data = Encoding.UTF8.GetBytes(message);
        s.BlockUpdate(data, 0, data.Length);
        return Convert.ToBase64String(s.GenerateSignature());
    }

    public static bool Verify(string pubB64, string message, string sigB64)
    {
        try
        {
            var v = new Ed25519Signer();
            v.Init(false, new Ed25519PublicKeyParameters(Convert.FromBase64String(pubB64), 0));
            var data = Encoding.UTF8.GetBytes(message);
            v.BlockUpdate(data, 0, data.Length);
            return v.VerifySignature(Convert.FromBase64String(sigB64));
        }
        catch { return false; }
    }

    /// <summary>Thông điệp ký: DALLELIA-REC|{canon manifest không có sig}</summary>
    public static string Message(JsonObject manifest)
    {
        // Clone first so removing sig does not alter the caller's manifest; sig is excluded
        // because a signature cannot cover itself.
        var m = (JsonObject)manifest.DeepClone();
        m.Remove("sig");
        return "DALLELIA-REC|" + AuditLog.Canon(m);
    }

    public static async Task<string> FileSha256(string path, CancellationToken ct = default)
    {
        // Uses a 1 MiB buffer with async I/O, and FileShare.Read lets other readers keep the file
        // open while it is hashed.
        await using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, true);
        var h = await SHA256.HashDataAsync(fs, ct);
        return Convert.ToHexString(h).ToLowerInvariant();
    }
}
