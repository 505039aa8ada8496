/*
 * Transcribes an audio file by downloading it from a URL into memory, posting it as a multipart
 * form to the configured transcription endpoint, and streaming each returned segment back as a
 * transcript chunk. When a timestamper URL is set and the response has text, the same buffered
 * audio and that text go to a second endpoint for word timings, which then replace the segments'
 * own words. Failures become a single error chunk carrying a retry flag rather than an exception,
 * except cancellation by the caller.
 */
#region

using System.Diagnostics;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Transcriber.Common;

#endregion

namespace Transcriber.Master.Providers;

public class OpenAITranscriber : ITranscriber
{
	private readonly OpenAIConfig _Config;
	private readonly HttpClient _HttpClient;
	/// <summary>
	/// A separate client downloads the audio, while the injected client is used for both API calls.
	/// </summary>
	private readonly HttpClient _AudioClient;
	private readonly string _Name;

	public OpenAITranscriber(OpenAIConfig config, HttpClient httpClient)
	{
		this._Config = config;
		this._HttpClient = httpClient;
		this._AudioClient = new HttpClient();

		// A non-positive Timeout falls back to 600 seconds, so Timeout = 0 gives 10 minutes.
		// HttpClient rejects Timeout changes after its first request, so the injected client must
		// still be unused.
		var timeout = TimeSpan.FromSeconds(config.Timeout > 0 ? config.Timeout : 600);
		this._HttpClient.Timeout = timeout;
		this._AudioClient.Timeout = timeout;
		// For example, Model "x" gives the name "openai-x".
		this._Name = "openai-" + config.Model;
	}

	public Task<TranscriberInfo> GetInfoAsync()
	{
		return Task.FromResult(new TranscriberInfo { Name = this._Name, Speed = this._Config.Speed });
	}

	public async IAsyncEnumerable<TranscriptChunk> TranscribeAsync(string url, [EnumeratorCancellation] CancellationToken token)
	{
		string? error = null;
		var doRetry = false;

		OpenAIResponse? resp = null;
		List<TimestamperWord>? words = null;

		try
		{
			// Download audio
			using var audioResponse = await this._AudioClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token);
			audioResponse.EnsureSuccessStatusCode();

			using var audioStream = await audioResponse.Content.ReadAsStreamAsync(token);
			// The audio is buffered so it can be uploaded twice, to the transcriber and then to
			// the timestamper.
			using var memStream = new MemoryStream();
			await audioStream.CopyToAsync(memStream, token);
			memStream.Position = 0;

			// Build multipart form
			using var form = new MultipartFormDataContent();

			var fileContent = new StreamContent(memStream);
			fileContent.Headers.ContentType = new MediaTypeHeaderValue("audio/mp4");
			form.Add(fileContent, "file", "audio.mp4");

			if (!string.IsNullOrEmpty(this._Config.Model))
				form.Add(new StringContent(this._Config.Model), "model");
			if (!string.IsNullOrEmpty(this._Config.Language))
				form.Add(new StringContent(this._Config.Language), "language");

			// Verbose JSON is what supplies segments with start, end and no_speech_prob.
			form.Add(new StringContent("verbose_json"), "response_format");

			// Send to API
			using var request = new HttpRequestMessage(HttpMethod.Post, this._Config.ApiUrl) { Content = form };
			if (!string.IsNullOrEmpty(this._Config.ApiKey))
				request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", this._Config.ApiKey);

			using var response = await this._HttpClient.SendAsync(request, token);

			if (!response.IsSuccessStatusCode)
			{
				var errorJson = await response.Content.ReadAsStringAsync(token);
				error = $"{url} API returned {(int)response.StatusCode}: {errorJson}";
				doRetry = IsRetryable((int)response.StatusCode);
			}
			else
			{
				var json = await response.Content.ReadAsStringAsync(token);
				resp = JsonSerializer.Deserialize<OpenAIResponse>(json, _JsonOptions);

				// Missing segments produce an error without retry.
				if (resp?.Segments == null)
					error = $"{url} API response contains no segments";
				else if (!string.IsNullOrEmpty(this._Config.TimestamperUrl) && !string.IsNullOrEmpty(resp.text))
				{
					// A timestamper failure is only logged, and segments then keep their own
					// words.
					try
					{
						// The first upload consumed the stream, so it is rewound before being sent
						// again.
						memStream.Position = 0;
						words = await this.CallTimestamper(memStream, resp.text, token);
						Trace.WriteLine($"{url} timestamper returned {words?.Count ?? 0} words");
					}
					catch (Exception e)
					{
						Trace.WriteLine($"{url} timestamper call failed, no word timestamps: {e.Message}");
					}
				}
			}
		}
		catch (OperationCanceledException e) when (!token.IsCancellationRequested)
		{
			error = $"{url} request timed out: {e.Message}";
			doRetry = true;
		}
		catch (HttpRequestException e)
		{
			error = $"{url} request failed: {e.Message}";
			// With no status code, such as a connection failure, a retry is allowed.
			doRetry = !e.StatusCode.HasValue || IsRetryable((int)e.StatusCode.Value);
		}
		catch (JsonException e)
		{
			error = $"{url} invalid API response: {e.Message}";
		}
		catch (Exception e) when (e is not OperationCanceledException)
		{
			error = $"{url} request failed: {e.Message}";
		}

		// Errors are yielded here because C# forbids yield return inside a try that has a catch.
		if (error != null)
		{
			Trace.WriteLine($"{url} openai transcribe error: {error}");
			yield return new TranscriptChunk { Code = TranscriptChunk.Codes.Error, Error = error, Retry = doRetry };
			yield break;
		}

		// When error is null, resp and its Segments are known to be non-null.
		foreach (var seg in resp!.Segments!)
		{
			token.ThrowIfCancellationRequested();

			// Assign words overlapping this segment
			TranscriptWord[]? segWords = null;
			if (words is { Count: > 0 })
			{
				// Overlap uses strict bounds, so a word at 4.8–5.2 goes to both segments 0–5 and
				// 5–10, while a word at 5.0–5.3 goes only to the second.
				segWords = words
					.Where(w => w.start < seg.end && w.end > seg.start)
					.Select(ToTranscriptWord)
					.ToArray();
			}
			else
			{
				// Used when the timestamper is unconfigured, failed or returned no words; a segment
				// without words of its own is saved without words.
				segWords = seg.Words?.Select(ToTranscriptWord).ToArray();
			}

			// Probability is the complement of the no-speech probability, so 0.2 gives 0.8.
			yield return new TranscriptChunk
			{
				Code = TranscriptChunk.Codes.Segment,
				Segment = new TranscriptSegment
				{
					Text = seg.text?.Trim(),
					Start = TimeSpan.FromSeconds(seg.start),
					End = TimeSpan.FromSeconds(seg.end),
					Probability = 1.0 - seg.no_speech_prob,
					Words = segWords
				}
			};
		}
	}

	private static TranscriptWord ToTranscriptWord(TimestamperWord w)
	{
		return new TranscriptWord
		{
			Text = w.word,
			Start = TimeSpan.FromSeconds(w.start),
			End = TimeSpan.FromSeconds(w.end)
		};
	}

	private static bool IsRetryable(int statusCode)
	{
		// Codes 408, 425, 429 and all 5xx are retryable, so 400 or 404 are not.
		return statusCode is 408 or 425 or 429 || statusCode >= 500;
	}

	private async Task<List<TimestamperWord>> CallTimestamper(Stream audioStream, string? text, CancellationToken token)
	{
		using var form = new MultipartFormDataContent();
		audioStream.Position = 0;

		var fileContent = new StreamContent(audioStream);
		fileContent.Headers.ContentType = new MediaTypeHeaderValue("audio/mp4");
		form.Add(fileContent, "file", "audio.mp4");
		form.Add(new StringContent(text ?? string.Empty), "text");

		using var request = new HttpRequestMessage(HttpMethod.Post, this._Config.TimestamperUrl) { Content = form };
		if (!string.IsNullOrEmpty(this._Config.TimestamperApiKey))
			request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", this._Config.TimestamperApiKey);

		using var response = await this._HttpClient.SendAsync(request, token);
		var json = await response.Content.ReadAsStringAsync(token);

		// The thrown exception is caught by TranscribeAsync and only logged.
		if (!response.IsSuccessStatusCode)
			throw new Exception($"timestamper returned {(int)response.StatusCode}: {json}");

		// Only the first 500 characters are logged.
		Trace.WriteLine($"timestamper response: {json[..Math.Min(500, json.Length)]}...");

		var result = JsonSerializer.Deserialize<TimestamperResponse>(json, _JsonOptions);
		// A null body or missing words yields an empty list, which makes TranscribeAsync fall back
		// to segment words.
		return result?.words ?? new List<TimestamperWord>();
	}

	/// <summary>
	/// Case-insensitive matching lets lowercase JSON names bind to these properties.
	/// </summary>
	private static readonly JsonSerializerOptions _JsonOptions = new()
	{
		PropertyNameCaseInsensitive = true
	};
}
