using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;
using System.Threading;
using ALBELOR;
using ALBELOR.Sys;
using Transcriber.Common;

namespace Transcriber.Master.Providers;

/// <summary>
/// Configuration for an OpenAI-compatible transcription provider.
/// </summary>
public class OpenAIConfig
{
    /// <summary>
    /// Gets or sets the provider name shown to clients.
    /// </summary>
    public string Name { get; set; } = null!;

    /// <summary>
    /// Gets or sets the base URL of the transcription API.
    /// </summary>
    /// <example>https://api.openai.com/v1/audio/transcriptions</example>
    public string ApiUrl { get; set; } = null!;

    /// <summary>
    /// Gets or sets the API key to authenticate requests.
    /// </summary>
    public string ApiKey { get; set; } = null!;

    /// <summary>
    /// Gets or sets the name of the transcription model to load.
    /// </summary>
    /// <example>whisper-1</example>
    public string Model { get; set; } = null!;

    /// <summary>
    /// Gets or sets the language hint passed to the model.
    /// </summary>
    /// <remarks>e.g. "en", "es", "ja".</remarks>
    public string Language { get; set; } = null!;

    /// <summary>
    /// Gets or sets the URL of the whisper-timestamped sidecar service.
    /// </summary>
    public string? TimestamperUrl { get; set; }

    /// <summary>
    /// Gets or sets the optional API key for the timestamper endpoint.
    /// </summary>
    public string? TimestamperApiKey { get; set; }

    /// <summary>
    /// Gets or sets the nominal processing speed of the service. Defaults to 0.1.
    /// </summary>
    public decimal Speed { get; set; } = 0.1m;

    /// <summary>
    /// Gets or sets the HTTP request timeout in seconds. Defaults to 600.
    /// </summary>
    public int Timeout { get; set; } = 600;
}

// Response JSON shapes

/// <summary>
/// Deserialization target for the verbose_json response body returned by
/// the OpenAI Whisper API and compatible servers.
/// </summary>
internal class OpenAIResponse
{
    /// <summary>Gets or sets the requested task (e.g. transcribe).</summary>
    public string task { get; set; } = null!;
    /// <summary>Gets or sets the detected or requested language code.</summary>
    public string language { get; set; } = null!;
    /// <summary>Gets or sets the total duration of the audio in seconds.</summary>
    public double duration { get; set; }
    /// <summary>Gets or sets the full transcribed text.</summary>
    public string text { get; set; } = null!;
    /// <summary>Gets or sets the list of recognized speech segments.</summary>
    [JsonPropertyName("segments")]
    public List<OpenAISegment> Segments { get; set; } = null!;
}

/// <summary>
/// Represents a single speech segment within an OpenAI Whisper API response.
/// </summary>
internal class OpenAISegment
{
    /// <summary>Gets or sets the zero-based segment index.</summary>
    public int id { get; set; }
    /// <summary>Gets or sets the seek position in the audio file.</summary>
    public double seek { get; set; }
    /// <summary>Gets or sets the start time of the segment in seconds.</summary>
    public double start { get; set; }
    /// <summary>Gets or sets the end time of the segment in seconds.</summary>
    public double end { get; set; }
    /// <summary>Gets or sets the transcribed text of this segment.</summary>
    public string text { get; set; } = null!;
    /// <summary>Gets or sets the token IDs for this segment.</summary>
    public List<int> tokens { get; set; } = null!;
    /// <summary>Gets or sets the temperature used during decoding.</summary>
    public double temperature { get; set; }
    /// <summary>Gets or sets the average log-probability of the segment.</summary>
    public double avg_logprob { get; set; }
    /// <summary>Gets or sets the compression ratio of the segment text.</summary>
    public double compression_ratio { get; set; }
    /// <summary>Gets or sets the probability that this segment is silence.</summary>
    public double no_speech_prob { get; set; }
    /// <summary>Gets or sets per-word timestamp entries, if present.</summary>
    [JsonPropertyName("words")]
    public List<TimestamperWord> Words { get; set; } = null!;
}

// Timestamper response shapes

/// <summary>
/// Deserialization target for the whisper-timestamped sidecar response.
/// </summary>
internal class TimestamperResponse
{
    /// <summary>Gets or sets the full recognised text.</summary>
    public string text { get; set; } = null!;
    /// <summary>Gets or sets the per-word timestamp entries.</summary>
    public List<TimestamperWord> words { get; set; } = null!;
}

/// <summary>
/// Represents a single word with its start and end timestamps as returned
/// by the whisper-timestamped sidecar service.
/// </summary>
internal class TimestamperWord
{
    /// <summary>Gets or sets the recognised word text.</summary>
    public string word { get; set; } = null!;
    /// <summary>Gets or sets the start time of the word in seconds.</summary>
    public double start { get; set; }
    /// <summary>Gets or sets the end time of the word in seconds.</summary>
    public double end { get; set; }
}
