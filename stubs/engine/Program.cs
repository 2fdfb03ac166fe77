// Stand-in for the native engine DALLELIA-Recorder-Engine.exe, which can't be had here: it speaks
// the engine protocol (one JSON object a line, commands on stdin, events on stdout) and hands each
// command to SimEngine, which writes the file it is asked to record (test card via ffmpeg, else a
// small marker file).
using System.Text.Json.Nodes;
using DALLELIA.Recorder;

var engine = new SimEngine();
var output = new object();
void Write(JsonObject e) { lock (output) { Console.Out.WriteLine(e.ToJsonString()); Console.Out.Flush(); } }
engine.OnEvent += Write;
while (Console.In.ReadLine() is { } line)
{
    if (JsonNode.Parse(line) is not JsonObject cmd) continue;
    if (cmd["cmd"]?.ToString() == "list") Write(await engine.ListAsync());
    else await engine.SendAsync(cmd);
}
engine.Kill();
