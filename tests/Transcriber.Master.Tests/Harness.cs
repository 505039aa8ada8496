/*
 * One HttpListener plays the audio host, the transcription API and the timestamper, counting calls
 * per path and request name and keeping every trace line; the static constructor starts it and the
 * Serve loop on first use of any member. The audio answer is the text <NAME>, so other requests
 * are traced back to NAME through the first <word> in their body. Service builds a started
 * dispatcher in fresh temp folders and maps names to request, transcript and quarantine paths.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Transcriber.Common;
using Transcriber.Master.Providers;

namespace Transcriber.Master.Tests;

/// <summary>
/// A small HTTP server on 127.0.0.1 that is the audio host, the transcription API and the
/// timestamper of the tests, and the trace lines the service wrote. The audio of /audio/NAME is the
/// text &lt;NAME&gt;, so the API and the timestamper see which request they serve and answer as
/// NAME asks.
/// </summary>
static class Harness
{
    /// <summary>
    /// Initialized before the static constructor body runs, so the listener prefix added there is
    /// already known.
    /// </summary>
    public static readonly string Url = $"http://127.0.0.1:{FreePort()}/";
    static readonly HttpListener _Listener = new();
    static readonly ConcurrentDictionary<string, int> _Calls = new();
    static readonly ConcurrentQueue<string> _Lines = new();

    /// <summary>
    /// The two segments span 0-5 s and 5-10 s; the tests expect the last end, 10 s, as the
    /// transcript length and 1 - no_speech_prob, 0.75 for the second, as its probability.
    /// </summary>
    const string Segments = """
        {"text": "hello there general news", "segments": [
          {"start": 0, "end": 5, "text": " hello there", "no_speech_prob": 0.1,
           "words": [{"word": "hello", "start": 0.5, "end": 1}, {"word": "there", "start": 4, "end": 4.8}]},
          {"start": 5, "end": 10, "text": " general news", "no_speech_prob": 0.25,
           "words": [{"word": "general", "start": 5.5, "end": 6}, {"word": "news", "start": 7, "end": 9}]}]}
        """;
    /// <summary>
    /// Times differ from the API's so a test can tell the source: hello starts at 0.4 instead of
    /// 0.5, and "there" at 4.7-5.3 crosses the 5 s segment boundary.
    /// </summary>
    const string Timestamps = """
        {"text": "hello there news", "words": [{"word": "hello", "start": 0.4, "end": 1.1},
          {"word": "there", "start": 4.7, "end": 5.3}, {"word": "news", "start": 7, "end": 9}]}
        """;

    static Harness()
    {
        Trace.Listeners.Add(new Lines());
        _Listener.Prefixes.Add(Url);
        _Listener.Start();
        Task.Run(Serve);
    }

    public static int FreePort()
    {
        // Binding port 0 lets the OS pick an unused port; the listener is stopped at once and only
        // the number is kept.
        TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static OpenAIConfig Provider(string model, decimal speed = 1m, bool timestamper = false) => new()
    {
        Model = model,
        ApiUrl = Url + "v1/audio/transcriptions",
        TimestamperUrl = timestamper ? Url + "timestamp" : null,
        Speed = speed,
    };

    public static int Calls(string path, string name) => _Calls.GetValueOrDefault($"{path} {name}");

    public static bool Traced(string line) => _Lines.Contains(line);

    /// <summary>
    /// Polls every 50 ms for up to 20 s, running meanwhile before each check; false on timeout
    /// makes the surrounding Assert.True fail.
    /// </summary>
    public static bool Until(Func<bool> condition, Action? meanwhile = null)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (watch.Elapsed < TimeSpan.FromSeconds(20))
        {
            meanwhile?.Invoke();
            if (condition())
                return true;
            Thread.Sleep(50);
        }
        return false;
    }

    static async Task Serve()
    {
        while (true)
        {
            HttpListenerContext context = await _Listener.GetContextAsync();
            string path = context.Request.Url!.AbsolutePath;
            string body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
            string name = path.StartsWith("/audio/") ? path[7..] : Regex.Match(body, "<(\\w+)>").Groups[1].Value;
            // The count includes this call, so flaky's first call sees 1. Cases are tried in
            // order: missing gets 404 before the general audio case, and ts500 and nowords fail at
            // the timestamper before the API cases, where nowords' segments get their one-line
            // words arrays replaced by an id field.
            int call = _Calls.AddOrUpdate($"{path} {name}", 1, (_, n) => n + 1);
            (context.Response.StatusCode, string answer) = (path, name) switch
            {
                ("/audio/missing", _) => (404, ""),
                _ when path.StartsWith("/audio/") => (200, $"<{name}>"),
                ("/timestamp", "ts500" or "nowords") => (500, "{}"),
                ("/timestamp", _) => (200, Timestamps),
                (_, "status400") => (400, "{}"),
                (_, "flaky") when call == 1 => (503, "{}"),
                (_, "notjson") => (200, "not json"),
                (_, "nosegments") => (200, """{"text": "hi"}"""),
                (_, "nowords") => (200, Regex.Replace(Segments, "\"words\": \\[.*?\\]", "\"id\": 0")),
                _ => (200, Segments),
            };
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(answer));
            context.Response.Close();
        }
    }

    sealed class Lines : TraceListener
    {
        public override void Write(string? message) { }
        /// <summary>
        /// Only WriteLine is kept, so Traced compares whole lines.
        /// </summary>
        public override void WriteLine(string? message) => _Lines.Enqueue(message ?? "");
    }
}

/// <summary>
/// The service as the start sets it up, in a temp folder.
/// </summary>
sealed class Service
{
    public MasterConfig Config { get; }
    public WorkDispatcher Dispatcher { get; }

    public Service(params OpenAIConfig[] providers)
    {
        string dir = Directory.CreateTempSubdirectory("master").FullName;
        Config = new()
        {
            RequestsDir = Path.Combine(dir, "requests"),
            TranscriptsDir = Path.Combine(dir, "transcripts"),
            QuarantineDir = Path.Combine(dir, "quarantine"),
            Providers = [..providers],
        };
        // Blocks on Start, which creates the folders and fetches each provider's info from the
        // harness.
        Dispatcher = Program.Start(Config).GetAwaiter().GetResult();
    }

    public string Request(string name) => Path.Combine(Config.RequestsDir, name + ".json");
    public string Transcript(string name) => Path.Combine(Config.TranscriptsDir, name + ".json");
    public string Quarantined(string name) => Path.Combine(Config.QuarantineDir, name + ".json");

    /// <summary>
    /// Serialized as {"Url": ...}, the one property a request file needs; by default the audio is
    /// the harness's /audio/NAME.
    /// </summary>
    public void Drop(string name, string? url = null) =>
        File.WriteAllText(Request(name), JsonSerializer.Serialize(new { Url = url ?? Harness.Url + "audio/" + name }));

    public void Scan() => Program.Scan(Config, Dispatcher);

    public Transcript Read(string name) => JsonSerializer.Deserialize<Transcript>(File.ReadAllText(Transcript(name)))!;
}
