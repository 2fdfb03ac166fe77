/*
 * Declares an engine contract: raise JSON events, list, send JSON commands, and kill.
 */
using System.Text.Json.Nodes;

namespace DALLELIA.Recorder;

public interface IEngine
{
    string Kind { get; }
    bool Alive { get; }
    event Action<JsonObject> OnEvent;
    Task<JsonObject> ListAsync();
    Task SendAsync(JsonObject cmd);
    void Kill();
}
