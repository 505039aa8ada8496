/*
 * Checks where segment words come from when a timestamper is configured, and that failures the
 * harness makes permanent move the request to quarantine.
 */
using Xunit;

namespace Transcriber.Master.Tests;

public class TranscriberTests
{
    [Fact]
    public void WordsComeFromTheTimestamperElseFromTheApi()
    {
        Service service = new(Harness.Provider("words", timestamper: true));
        string[] names = ["aligned", "ts500", "nowords"];
        foreach (string name in names)
            service.Drop(name);
        Assert.True(Harness.Until(() => names.All(n => File.Exists(service.Transcript(n))), service.Scan));

        // "there" spans the boundary of the two segments, so it lands in both
        var aligned = service.Read("aligned").Segments;
        // Timestamper words are expected in each segment whose span they overlap; "there" at
        // 4.7-5.3 s overlaps both.
        Assert.Equal(["hello", "there"], aligned[0].Words!.Select(w => w.Text));
        Assert.Equal(["there", "news"], aligned[1].Words!.Select(w => w.Text));
        Assert.Equal(TimeSpan.FromSeconds(0.4), aligned[0].Words![0].Start);

        var fallback = service.Read("ts500").Segments;
        Assert.Equal(["general", "news"], fallback[1].Words!.Select(w => w.Text));
        // The timestamper answers 500 for ts500, so the API's own words and their 0.5 s start
        // remain.
        Assert.Equal(TimeSpan.FromSeconds(0.5), fallback[0].Words![0].Start);

        var none = service.Read("nowords").Segments;
        Assert.Equal(2, none.Length);
        // Neither the timestamper nor the API gives words here, yet both segments are kept.
        Assert.All(none, s => Assert.Null(s.Words));
    }

    [Theory]
    [InlineData("status400", null)]
    [InlineData("missing", null)]
    [InlineData("notjson", null)]
    [InlineData("nosegments", null)]
    [InlineData("emptyurl", "")]
    public void AFailureThatWontPassOnRetryQuarantinesTheRequest(string name, string? url)
    {
        Service service = new(Harness.Provider("quarantine-" + name));
        service.Drop(name, url);
        service.Scan();

        Assert.True(Harness.Until(() => File.Exists(service.Quarantined(name))));
        Assert.False(File.Exists(service.Request(name)));
        Assert.False(File.Exists(service.Transcript(name)));
        // The claim of a quarantined request has been released, so its path can be claimed again.
        Assert.True(service.Dispatcher.TryClaim(service.Request(name)));
    }
}
