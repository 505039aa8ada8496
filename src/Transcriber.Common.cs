using System.Text.Json.Serialization;

namespace Transcriber.Common;

/// <summary>
/// Interface to a transcriber service.
/// </summary>
public interface ITranscriber
{
    /// <summary>
    /// Gets information about the transcriber.
    /// </summary>
    Task<TranscriberInfo> GetInfoAsync();

    /// <summary>
    /// Transcribes the audio at a given URL, chunk by chunk.
    /// </summary>
    /// <param name="url">The URL of the audio.</param>
    /// <param name="token">Cancels the transcription.</param>
    IAsyncEnumerable<TranscriptChunk> TranscribeAsync(string url, CancellationToken token);
}

/// <summary>
/// Information about a transcriber.
/// </summary>
public class TranscriberInfo
{
    /// <summary>Gets or sets the transcriber name.</summary>
    public string Name { get; set; } = null!;
    /// <summary>Gets or sets the nominal processing speed; the fastest idle transcriber takes work first.</summary>
    public decimal Speed { get; set; }

    /// <inheritdoc/>
    public override string ToString() => Name;
}

/// <summary>
/// A transcription request, and the transcript built from it.
/// </summary>
public class Transcript
{
    /// <summary>Gets or sets the URL of the audio to transcribe.</summary>
    public string Url { get; set; } = null!;
    /// <summary>Gets or sets the path of the request file.</summary>
    [JsonIgnore]
    public string FilePath { get; set; } = null!;
    /// <summary>Gets or sets when the transcription started.</summary>
    public DateTimeOffset Start { get; set; }
    /// <summary>Gets or sets when the transcription stopped.</summary>
    public DateTimeOffset Stop { get; set; }
    /// <summary>Gets or sets the length of the transcribed audio.</summary>
    public TimeSpan Length { get; set; }
    /// <summary>Gets or sets the transcribed segments.</summary>
    public TranscriptSegment[] Segments { get; set; } = [];

    /// <summary>
    /// Sets the length from the segments: the end of the last one.
    /// </summary>
    public void CalculateLength()
    {
        Length = Segments.Length > 0 ? Segments[^1].End : TimeSpan.Zero;
    }

    /// <inheritdoc/>
    public override string ToString() => FilePath is null ? Url : Path.GetFileName(FilePath);
}

/// <summary>
/// A piece of a transcription in progress.
/// </summary>
public class TranscriptChunk
{
    /// <summary>
    /// The kinds of chunk.
    /// </summary>
    public enum Codes
    {
        /// <summary>A transcribed segment.</summary>
        Segment,
        /// <summary>The transcription stops here, incomplete.</summary>
        Recognized,
        /// <summary>The transcription failed.</summary>
        Error,
    }

    /// <summary>Gets or sets the kind of chunk.</summary>
    public Codes Code { get; set; }
    /// <summary>Gets or sets the error message of an Error chunk.</summary>
    public string? Error { get; set; }
    /// <summary>Gets or sets whether an Error chunk may be retried.</summary>
    public bool Retry { get; set; }
    /// <summary>Gets or sets the segment of a Segment chunk.</summary>
    public TranscriptSegment? Segment { get; set; }
}

/// <summary>
/// A transcribed stretch of speech.
/// </summary>
public class TranscriptSegment
{
    /// <summary>Gets or sets the text.</summary>
    public string? Text { get; set; }
    /// <summary>Gets or sets the start time.</summary>
    public TimeSpan Start { get; set; }
    /// <summary>Gets or sets the end time.</summary>
    public TimeSpan End { get; set; }
    /// <summary>Gets or sets the probability that this is speech.</summary>
    public double Probability { get; set; }
    /// <summary>Gets or sets the timed words, if any.</summary>
    public TranscriptWord[]? Words { get; set; }
}

/// <summary>
/// A transcribed word with its times.
/// </summary>
public class TranscriptWord
{
    /// <summary>Gets or sets the word.</summary>
    public string Text { get; set; } = null!;
    /// <summary>Gets or sets the start time.</summary>
    public TimeSpan Start { get; set; }
    /// <summary>Gets or sets the end time.</summary>
    public TimeSpan End { get; set; }
}
