// Stand-in for the servers that OpenAITranscriber calls and that can't be had here: the host of
// the audio, an OpenAI-compatible transcription API and the whisper-timestamped sidecar. The
// recognition and the word alignment are done by Debian's pocketsphinx, after sox converts the
// upload. Usage: OpenAIServer --urls http://127.0.0.1:5080 <audio folder>
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

WebApplication app = WebApplication.CreateBuilder(args).Build();
string audioDir = Path.GetFullPath(args[^1]);

app.MapGet("/audio/{name}", (string name) =>
{
    string path = Path.Combine(audioDir, name);
    return File.Exists(path) ? Results.File(path, "application/octet-stream") : Results.NotFound();
});

app.MapPost("/v1/audio/transcriptions", async (HttpRequest request) =>
{
    IFormCollection form = await request.ReadFormAsync();
    return await Recognize(form.Files["file"]!, null, segments => Results.Json(new
    {
        text = string.Join(" ", segments.Select(s => s.Text)),
        segments = segments.Select((s, i) => new
        {
            id = i,
            start = s.Words[0].start,
            end = s.Words[^1].end,
            text = s.Text,
            no_speech_prob = Math.Clamp(1 - s.Confidences.Average(), 0, 1),
            words = s.Words,
        }),
    }));
});

app.MapPost("/timestamp", async (HttpRequest request) =>
{
    IFormCollection form = await request.ReadFormAsync();
    string text = form["text"].ToString();
    string[] words = Regex.Replace(text.ToLowerInvariant(), @"[^\w\s']", " ")
        .Split(' ', StringSplitOptions.RemoveEmptyEntries);
    string grammar = $"#JSGF V1.0; grammar t; public <s> = {string.Join(" ", words)} ;";
    return await Recognize(form.Files["file"]!, grammar, segments => Results.Json(new
    {
        text,
        words = segments.SelectMany(s => s.Words),
    }));
});

app.Run();

// Converts the upload to 16 kHz mono WAV, runs pocketsphinx on it (with a JSGF grammar when one is
// given) and answers the utterances it printed, one segment each.
static async Task<IResult> Recognize(IFormFile file, string? grammar, Func<List<Utterance>, IResult> answer)
{
    string dir = Directory.CreateTempSubdirectory("openai-stub").FullName;
    try
    {
        string upload = Path.Combine(dir, "upload");
        string wav = Path.Combine(dir, "audio.wav");
        string log = Path.Combine(dir, "log");
        await using (FileStream stream = File.Create(upload))
            await file.CopyToAsync(stream);

        (int code, _, string error) = await Run("sox", "-D", upload, "-r", "16000", "-c", "1", "-b", "16", wav);
        if (code != 0)
            return Error(400, error);

        List<string> arguments = ["-infile", wav, "-time", "yes", "-logfn", log];
        if (grammar != null)
        {
            string jsgf = Path.Combine(dir, "grammar.jsgf");
            await File.WriteAllTextAsync(jsgf, grammar);
            arguments.AddRange(["-jsgf", jsgf]);
        }
        (code, string output, error) = await Run("pocketsphinx_continuous", [..arguments]);
        if (code != 0)
            return Error(500, string.Join("\n", File.ReadLines(log).Where(l => l.StartsWith("ERROR")).DefaultIfEmpty(error)));

        return answer(Parse(output));
    }
    finally
    {
        Directory.Delete(dir, recursive: true);
    }
}

// Each utterance is printed as its text, then one "word start end confidence" line per word;
// <s>, </s>, <sil> and fillers such as [NOISE] are not words, and "word(2)" is "word".
static List<Utterance> Parse(string output)
{
    List<Utterance> utterances = [];
    Utterance? current = null;
    foreach (string line in output.Split('\n'))
    {
        string[] parts = line.Trim().Split(' ');
        if (parts.Length == 4
            && double.TryParse(parts[1], CultureInfo.InvariantCulture, out double start)
            && double.TryParse(parts[2], CultureInfo.InvariantCulture, out double end)
            && double.TryParse(parts[3], CultureInfo.InvariantCulture, out double confidence))
        {
            if (current == null)
                utterances.Add(current = new());
            if (parts[0] is "<s>" or "</s>" or "<sil>" || parts[0].StartsWith('[') || parts[0].StartsWith('+'))
                continue;
            current.Words.Add(new Word(Regex.Replace(parts[0], @"\(\d+\)$", ""), start, end));
            current.Confidences.Add(confidence);
        }
        else
            utterances.Add(current = new());
    }
    return utterances.Where(u => u.Words.Count > 0).ToList();
}

static IResult Error(int status, string message) =>
    Results.Json(new { error = new { message, code = status } }, statusCode: status);

static async Task<(int Code, string Output, string Error)> Run(string program, params string[] arguments)
{
    using Process process = Process.Start(new ProcessStartInfo(program, arguments)
    {
        RedirectStandardOutput = true,
        RedirectStandardError = true,
    })!;
    Task<string> output = process.StandardOutput.ReadToEndAsync();
    string error = await process.StandardError.ReadToEndAsync();
    await process.WaitForExitAsync();
    return (process.ExitCode, await output, error);
}

record Word(string word, double start, double end);

class Utterance
{
    public List<Word> Words { get; } = [];
    public List<double> Confidences { get; } = [];
    public string Text => string.Join(" ", Words.Select(w => w.word));
}
