/*
 * Runs the whole service as its command line would, from a settings file in a temp folder, and
 * checks the stored transcript of one dropped request against the harness API answer.
 */
using System.Text.Json;
using Transcriber.Common;
using Xunit;

namespace Transcriber.Master.Tests;

public class ServiceTests
{
    [Fact]
    public void StartedFromItsSettingsTheServiceTranscribesADroppedRequest()
    {
        string dir = Directory.CreateTempSubdirectory("master").FullName;
        string settings = Path.Combine(dir, "master.json");
        File.WriteAllText(settings, JsonSerializer.Serialize(new
        {
            RequestsDir = Path.Combine(dir, "requests"),
            TranscriptsDir = Path.Combine(dir, "transcripts"),
            QuarantineDir = Path.Combine(dir, "quarantine"),
            Providers = new[] { Harness.Provider("main") },
        }));

        // Main loops forever, so its task is discarded; it keeps scanning every 2 s in the
        // background for the rest of the run.
        _ = Program.Main([settings]);

        // Wait for the provider to start before checking the folders and dropping the request.
        Assert.True(Harness.Until(() => Harness.Traced("start provider openai-main")));
        Assert.True(Directory.Exists(Path.Combine(dir, "quarantine")));
        File.WriteAllText(Path.Combine(dir, "requests", "talk.json"), $$"""{"Url": "{{Harness.Url}}audio/talk"}""");
        string path = Path.Combine(dir, "transcripts", "talk.json");
        Assert.True(Harness.Until(() => File.Exists(path)));

        Transcript transcript = JsonSerializer.Deserialize<Transcript>(File.ReadAllText(path))!;
        Assert.Equal(Harness.Url + "audio/talk", transcript.Url);
        // 10 s is the end of the harness's last segment; the texts lose their leading space, and
        // 0.75 is 1 minus its no_speech_prob of 0.25.
        Assert.Equal(TimeSpan.FromSeconds(10), transcript.Length);
        Assert.True(transcript.Stop >= transcript.Start);
        Assert.Equal(["hello there", "general news"], transcript.Segments.Select(s => s.Text));
        Assert.Equal([TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(10)], transcript.Segments.Select(s => s.End));
        Assert.Equal(0.75, transcript.Segments[1].Probability, 6);
        Assert.Equal(["general", "news"], transcript.Segments[1].Words!.Select(w => w.Text));
        Assert.Equal(TimeSpan.FromSeconds(5.5), transcript.Segments[1].Words![0].Start);
        Assert.False(File.Exists(Path.Combine(dir, "requests", "talk.json")));
    }
}
