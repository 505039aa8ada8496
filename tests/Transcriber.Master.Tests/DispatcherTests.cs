/*
 * Drives WorkDispatcher through Service and Harness: each test drops request files, scans them in
 * and polls the harness call counts, trace lines and temp folders until the expected outcome
 * shows. Model and request names differ in every test because the harness counts calls and keeps
 * trace lines for the whole run, not per test.
 */
using System.Runtime.CompilerServices;
using Transcriber.Common;
using Transcriber.Master.Providers;
using Xunit;

namespace Transcriber.Master.Tests;

public class DispatcherTests
{
    [Fact]
    public void ARetryableFailureKeepsTheRequestQueuedUntilTheServerAnswers()
    {
        // 503 on the first call: the request is transcribed once on the second, though the scan
        // runs all the while
        Service service = new(Harness.Provider("retry"));
        // Until runs Scan before each check, so this request file is scanned again every 50 ms
        // while the first call's 503 is pending; the call count below then shows that the rescans
        // did not enqueue it a second time.
        service.Drop("flaky");
        Assert.True(Harness.Until(() => File.Exists(service.Transcript("flaky")), service.Scan));
        // The pause gives any duplicate transcription time to reach the server before the count is
        // read.
        Thread.Sleep(500);
        Assert.Equal(2, Harness.Calls("/v1/audio/transcriptions", "flaky"));
        Assert.False(File.Exists(service.Request("flaky")));

        // a refused connection
        OpenAIConfig refused = Harness.Provider("refused");
        // A free port with nothing listening, so the API call is refused.
        refused.ApiUrl = $"http://127.0.0.1:{Harness.FreePort()}/";
        service = new(refused);
        service.Drop("refused");
        service.Scan();
        // The audio is fetched once and the request is expected back in the pending queue, its
        // file left in place and not quarantined.
        Assert.True(Harness.Until(() => Harness.Calls("/audio/refused", "refused") == 1 && service.Dispatcher.PendingCount == 1));
        Assert.True(File.Exists(service.Request("refused")));
        Assert.False(File.Exists(service.Quarantined("refused")));
    }

    [Fact]
    public void TheFastestIdleProviderTakesTheRequest()
    {
        Service service = new(Harness.Provider("speed-slow", 1m), Harness.Provider("speed-fast", 2m));
        // Both providers must report ready and then sit idle before the request arrives, so speed
        // 2 can win over speed 1.
        Assert.True(Harness.Until(() => Harness.Traced("provider openai-speed-slow ready") && Harness.Traced("provider openai-speed-fast ready")));
        Thread.Sleep(300);

        service.Drop("fastest");
        service.Scan();
        Assert.True(Harness.Until(() => File.Exists(service.Transcript("fastest"))));
        Assert.True(Harness.Traced("provider openai-speed-fast start transcript fastest.json"));

        // two requests at once: the next idle provider takes the second while the fastest runs the
        // first, though it may have looked before the fastest took its own
        for (int round = 0; round < 3; round++)
        {
            service.Drop($"first{round}");
            service.Drop($"second{round}");
            service.Scan();
            Assert.True(Harness.Until(() => File.Exists(service.Transcript($"first{round}")) && File.Exists(service.Transcript($"second{round}"))));
            // Either request of the pair may reach the slow provider, depending on which one the
            // fast provider had already taken.
            Assert.True(Harness.Traced($"provider openai-speed-slow start transcript first{round}.json") || Harness.Traced($"provider openai-speed-slow start transcript second{round}.json"));
        }
    }

    [Fact]
    public void APathIsClaimedOnceUntilReleased()
    {
        WorkDispatcher dispatcher = new();
        Assert.True(dispatcher.TryClaim("a.json"));
        Assert.False(dispatcher.TryClaim("a.json"));
        dispatcher.Release("a.json");
        Assert.True(dispatcher.TryClaim("a.json"));
    }

    [Fact]
    public void AnIncompleteTranscriptIsRequeuedUnchanged()
    {
        Service service = new();
        IncompleteTranscriber transcriber = new();
        // Info is set here because this transcriber's GetInfoAsync throws.
        service.Dispatcher.Register(new TranscriptionProvider { Transcriber = transcriber, Info = new() { Name = "incomplete" } });
        service.Drop("incomplete");
        service.Scan();

        // One Recognized chunk and no segments: the request is expected back in the queue, its
        // file kept and no transcript written.
        Assert.True(Harness.Until(() => transcriber.Calls == 1 && service.Dispatcher.PendingCount == 1));
        Assert.True(File.Exists(service.Request("incomplete")));
        Assert.False(File.Exists(service.Transcript("incomplete")));
    }

    [Fact]
    public void ARetiredProviderStopsAndTheOthersTakeTheWork()
    {
        Service service = new();
        TranscriptionProvider slow = Provider("retire-slow", 1m), fast = Provider("retire-fast", 2m);
        service.Dispatcher.Register(slow);
        service.Dispatcher.Register(fast);
        Assert.True(Harness.Until(() => Harness.Traced("provider openai-retire-slow ready") && Harness.Traced("provider openai-retire-fast ready")));
        Thread.Sleep(300);

        // Disposing the faster provider retires it, so the request it would otherwise win has to
        // go to the slow one.
        fast.Dispose();
        service.Drop("retired");
        service.Scan();
        Assert.True(Harness.Until(() => File.Exists(service.Transcript("retired"))));
        Assert.True(Harness.Until(() => Harness.Traced("provider openai-retire-fast stopped")));
        Assert.True(Harness.Traced("provider openai-retire-slow start transcript retired.json"));
    }

    static TranscriptionProvider Provider(string model, decimal speed)
    {
        OpenAITranscriber transcriber = new(Harness.Provider(model, speed), new HttpClient());
        // Blocks on the info call to the harness, as Program.Start awaits it for each provider.
        return new() { Transcriber = transcriber, Info = transcriber.GetInfoAsync().Result };
    }

    sealed class IncompleteTranscriber : ITranscriber
    {
        /// <summary>
        /// Incremented with Interlocked while the test thread polls it.
        /// </summary>
        public int Calls;

        public Task<TranscriberInfo> GetInfoAsync() => throw new NotSupportedException();

        public async IAsyncEnumerable<TranscriptChunk> TranscribeAsync(string url, [EnumeratorCancellation] CancellationToken token)
        {
            Interlocked.Increment(ref Calls);
            await Task.Yield();
            // A lone Recognized chunk marks the transcription as stopping incomplete.
            yield return new TranscriptChunk { Code = TranscriptChunk.Codes.Recognized };
        }
    }
}
