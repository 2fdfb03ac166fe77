/*
 * Keeps an append-only JSONL audit file where each row stores the previous row's hash and its own
 * SHA-256 over the canonical form of the row without the hash field. Append reads LastHash under
 * the same lock, so rows chain in write order, and Verify recomputes the chain from the all-zero
 * start hash.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DALLELIA.Recorder;

/// <summary>
/// Nhật ký kiểm toán chuỗi-băm (append-only): mỗi dòng có hash = SHA256(JSON chuẩn của
/// dòng đó + hash dòng trước) — sửa/xoá 1 dòng bất kỳ là chain vỡ.
/// </summary>
public sealed class AuditLog
{
    private readonly string _file;
    private readonly object _l = new();
    public AuditLog(Paths p) => _file = p.Audit;

    public static string Sha(string s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();

    /// <summary>Canonical JSON ổn định: object key theo thứ tự ordinal, không khoảng trắng.</summary>
    public static string Canon(JsonNode? n) => n switch
    {
        JsonObject o => "{" + string.Join(",", o.OrderBy(k => k.Key, StringComparer.Ordinal)
            .Select(k => JsonSerializer.Serialize(k.Key) + ":" + Canon(k.Value))) + "}",
        JsonArray a => "[" + string.Join(",", a.Select(Canon)) + "]",
        null => "null",
        _ => n.ToJsonString(new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping })
    };

    public string LastHash()
    {
        // Monitor locks are re-entrant, so Append can call this method while already holding _l
        // without deadlocking.
        lock (_l)
        {
            if (!File.Exists(_file)) return new string('0', 64);
            string? last = null;
            // Lines of two characters or fewer are skipped as non-rows; Recent and Verify use the
            // same filter, so they agree on which lines count.
            foreach (var l in File.ReadLines(_file)) if (l.Length > 2) last = l;
            return last is null ? new string('0', 64) : JsonNode.Parse(last)?["hash"]?.GetValue<string>() ?? new string('0', 64);
        }
    }

    public JsonObject Append(string ev, JsonObject data)
    {
        lock (_l)
        {
            var row = new JsonObject
            {
                ["at"] = DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz"),
                ["ev"] = ev, ["data"] = data, ["prev"] = LastHash()
            };
            // The hash is computed before the hash key exists, so it covers at, ev, data and prev;
            // Verify removes hash to rebuild the same input.
            row["hash"] = Sha(Canon(row));
            File.AppendAllText(_file, row.ToJsonString() + "\n");
            return row;
        }
    }

    public List<JsonObject> Recent(int n = 200)
    {
        lock (_l)
        {
            if (!File.Exists(_file)) return new();
            // TakeLast then Reverse gives newest first: with rows A to E and n = 3, the result is
            // E, D, C.
            return File.ReadLines(_file).Where(l => l.Length > 2).TakeLast(n)
                .Select(l => (JsonObject)JsonNode.Parse(l)!).Reverse().ToList();
        }
    }

    /// <summary>Đi lại chain; trả (số dòng hợp lệ, @at của dòng gãy đầu tiên hoặc null).</summary>
    public (int rows, string? brokenAt) Verify()
    {
        lock (_l)
        {
            if (!File.Exists(_file)) return (0, null);
            var prev = new string('0', 64); int n = 0;
            foreach (var l in File.ReadLines(_file).Where(l => l.Length > 2))
            {
                var row = (JsonObject)JsonNode.Parse(l)!;
                var hash = row["hash"]?.GetValue<string>();
                row.Remove("hash");
                // A row fails if its prev differs from the last good row's hash or its recomputed
                // hash differs; n then counts only the valid rows before it.
                if (row["prev"]?.GetValue<string>() != prev || Sha(Canon(row)) != hash)
                    return (n, row["at"]?.GetValue<string>() ?? "?");
                prev = hash!; n++;
            }
            return (n, null);
        }
    }
}
