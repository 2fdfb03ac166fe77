/*
 * Holds one recording session's mutable state and renders it as a JSON snapshot; the record below
 * carries the fields used to start one.
 */
using System.Text.Json.Nodes;

namespace DALLELIA.Recorder;

public sealed class Session
{
    public required string Id { get; init; }
    public required string Kind { get; init; }
    public required string Title { get; init; }
    public string Reference { get; init; } = "";
    public string Station { get; init; } = "";
    public string Caller { get; init; } = "ui";
    public DateTimeOffset Started { get; init; } = DateTimeOffset.Now;
    public required JsonObject Source { get; init; }
    public required string Path { get; init; }
    public DateTimeOffset? Ended { get; set; }
    public string Status { get; set; } = "starting";
    public string? Error { get; set; }
    public string? StopReason { get; set; }
    public long Frames { get; set; }
    public JsonArray Markers { get; } = [];
    public TimeSpan PausedTotal { get; set; }
    public DateTime? PausedAt { get; set; }
    public JsonObject? Manifest { get; set; }
    /// <summary>
    /// Continuations run asynchronously, so whoever completes this result does not run awaiting
    /// code inline on its own thread.
    /// </summary>
    public TaskCompletionSource<JsonObject> Done { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Active seconds: time from Started to Ended (or now), minus past pauses and any open pause,
    /// floored at zero; e.g. a 100 s run with 20 s paused earlier and 5 s in the current pause
    /// gives 75.
    /// </summary>
    public double Elapsed => Math.Max(0, ((Ended ?? DateTimeOffset.Now) - Started - PausedTotal - (PausedAt is null ? TimeSpan.Zero : DateTime.UtcNow - PausedAt.Value)).TotalSeconds);
    /// <summary>
    /// Returns a detached copy: Source and Markers are deep-cloned, file is the bare name, and
    /// sha256 and size stay null until Manifest holds a video entry.
    /// </summary>
    public JsonObject View() => new(new Dictionary<string, JsonNode?> { ["id"] = Id, ["kind"] = Kind, ["title"] = Title, ["reference"] = Reference, ["station"] = Station, ["caller"] = Caller, ["source"] = Source.DeepClone(), ["status"] = Status, ["error"] = Error, ["stop_reason"] = StopReason, ["started"] = Started.ToString("yyyy-MM-ddTHH:mm:sszzz"), ["ended"] = Ended?.ToString("yyyy-MM-ddTHH:mm:sszzz"), ["elapsed"] = Math.Round(Elapsed, 1), ["frames"] = Frames, ["markers"] = Markers.DeepClone(), ["file"] = System.IO.Path.GetFileName(Path), ["sha256"] = Manifest?["video"]?["sha256"]?.ToString(), ["size"] = Manifest?["video"]?["size"]?.DeepClone() });
}

public sealed record StartRequest(string Kind, string Title, string Reference, string Station, JsonObject Source, string Caller, int? MaxMinutes = null);
