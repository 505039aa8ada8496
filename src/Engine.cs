using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ALBELOR.Sys;
using Transcriber.Common;

namespace Transcriber.Master;

/// <summary>
/// Exception thrown from a transcription provider when a transcription
/// could not be completed.
/// </summary>
public class TranscriptionException : Exception
{
    /// <summary>
    /// Indicates whether the transcription should be retried.
    /// </summary>
    public bool Retry { get; }

    /// <summary>
    /// Initializes a new instance of the TranscriptionException class.
    /// </summary>
    /// <param name="message">The exception message.</param>
    /// <param name="retry">Whether the transcription should be retried.</param>
    public TranscriptionException(string message, bool retry) : base(message)
    {
        Retry = retry;
    }
}

/// <summary>
/// Represents a provider of transcription services.
/// </summary>
public class TranscriptionProvider : IDisposable
{
    /// <summary>
    /// Determines whether the provider has been disposed and should no longer be used.
    /// </summary>
    public bool Gone;

    /// <summary>
    /// Gets or sets information about the provider itself and its available capabilities.
    /// </summary>
    public TranscriberInfo Info { get; set; } = null!;

    /// <summary>
    /// Gets or sets the provider's interface to a transcriber service.
    /// </summary>
    public ITranscriber Transcriber { get; set; } = null!;

    /// <summary>
    /// Gets the provider name.
    /// </summary>
    public string? Name => Info?.Name;

    /// <summary>
    /// Returns a textual description of the provider.
    /// </summary>
    /// <returns>A textual description of the provider.</returns>
    public override string ToString() => $"{Info}";

    /// <summary>
    /// Disposes of the provider by marking it as no longer usable.
    /// </summary>
    public virtual void Dispose()
    {
        Gone = true;
    }

    /// <summary>
    /// Obtains a transcript of a given audio content.
    /// </summary>
    /// <param name="transcript">The transcript to be built.</param>
    /// <returns>True if the transcript was completed, false if it was left incomplete.</returns>
    public async Task<bool> Transcribe(Transcript transcript)
    {
        Trace.WriteLine($"start transcribe on {transcript} via {this}");

        using CancellationTokenSource cancel = new();

        transcript.Start = DateTimeOffset.UtcNow;
        // Segments are reset on every attempt, so a requeued transcript does not keep segments
        // from an earlier run.
        transcript.Segments = [];

        await foreach (TranscriptChunk chunk in Transcriber.TranscribeAsync(transcript.Url, cancel.Token))
        {
            // Returning false leaves Stop unset and skips CalculateLength; the caller requeues the
            // transcript unchanged.
            if (chunk.Code == TranscriptChunk.Codes.Recognized)
            {
                // don't process any more input
                return false;
            }
            if (chunk.Code == TranscriptChunk.Codes.Error)
                throw new TranscriptionException(chunk.Error!, chunk.Retry);
            if (chunk.Code == TranscriptChunk.Codes.Segment)
            {
                TranscriptSegment segment = chunk.Segment!;
                Trace.WriteLine($"{transcript} segment {segment.Start} {segment.End} {segment.Text}");

                // A new collection is built for each segment rather than appended in place.
                transcript.Segments = [..transcript.Segments, segment];
            }
        }

        transcript.Stop = DateTimeOffset.UtcNow;
        Trace.WriteLine($"stop transcribe on {transcript} after {(transcript.Stop - transcript.Start).TotalSeconds:N1} s");

        transcript.CalculateLength();

        return true;
    }
}

/// <summary>
/// Dispatches transcription requests to providers, handing each pending request
/// to the fastest idle provider.
/// </summary>
public class WorkDispatcher
{
    /// <summary>
    /// Gets or sets the directory where transcripts are stored upon completion
    /// </summary>
    public string? TranscriptsDir { get; set; }
    /// <summary>
    /// Gets or sets the directory where defective transcriptions are quarantined
    /// </summary>
    public string? QuarantineDir { get; set; }

    readonly Queue<Transcript> _Pending = new();
    readonly List<TranscriptionProvider> _Idle = [];
    readonly HashSet<string> _InProgress = [];
    readonly object _Lock = new();

    /// <summary>
    /// Gets the number of transcripts pending to be processed.
    /// </summary>
    public int PendingCount
    {
        get { lock (_Lock) return _Pending.Count; }
    }

    /// <summary>
    /// Enqueues a single transcript request for transcription and wakes up
    /// the waiting providers.
    /// </summary>
    /// <param name="transcript">The transcript request to enqueue.</param>
    public void Enqueue(Transcript transcript)
    {
        lock (_Lock)
        {
            _Pending.Enqueue(transcript);
            // PulseAll rather than Pulse, because only the provider at the head of the idle list
            // may take the request and a single woken thread might not be that one.
            Monitor.PulseAll(_Lock);
        }
    }

    /// <summary>
    /// Attempts to claim the right to process the request located at the given path.
    /// </summary>
    /// <param name="requestPath">The path of the request to claim.</param>
    /// <returns>False if that path is already being processed.</returns>
    public bool TryClaim(string requestPath)
    {
        lock (_Lock)
        {
            // HashSet.Add returns false for a path already present, so only one claimant succeeds
            // until Release.
            return _InProgress.Add(requestPath);
        }
    }

    /// <summary>
    /// Releases a previously claimed request path.
    /// </summary>
    /// <param name="requestPath">The request path to release.</param>
    public void Release(string requestPath)
    {
        lock (_Lock)
        {
            _InProgress.Remove(requestPath);
        }
    }

    /// <summary>
    /// Registers a provider and starts its dispatch thread.
    /// </summary>
    /// <param name="provider">The provider.</param>
    public void Register(TranscriptionProvider provider)
    {
        Tools.StartBackgroundThread(
            name: "dispatcher-" + provider.Name,
            operation: () => RunProvider(provider)
        );
    }

    void RunProvider(TranscriptionProvider provider)
    {
        Trace.WriteLine($"start provider {provider}");

        while (!provider.Gone)
        {
            Trace.WriteLine($"provider {provider} ready");
            // A null result means the provider was marked Gone while it waited.
            Transcript? transcript = WaitForWork(provider, isAlive: () => !provider.Gone);
            if (transcript is null)
                break;

            Process(provider, transcript);
        }

        Trace.WriteLine($"provider {provider} stopped");
    }

    void Process(TranscriptionProvider provider, Transcript transcript)
    {
        string requestPath = transcript.FilePath;
        bool requeue = false;

        try
        {
            Trace.WriteLine($"provider {provider} start transcript {transcript}");
            bool complete = provider.Transcribe(transcript).GetAwaiter().GetResult();
            if (complete)
            {
                // process completed successfully: move transcript file to transcripts folder
                string transcriptPath = Path.Combine(TranscriptsDir!, Path.GetFileName(requestPath));
                // With throwOnError, a failed save goes to the general catch and quarantines the
                // request instead of deleting it.
                JsonHelper.Save(transcript, transcriptPath, overwrite: true, throwOnError: true);

                // The request file is deleted only after the transcript is saved, so a failure
                // before this point never loses the request.
                File.Delete(requestPath);

                Trace.WriteLine($"provider {provider} wrote transcript {transcriptPath}");
            }
            else
                requeue = true; // incomplete transcript, just requeue without changing anything
        }
        catch (TranscriptionException x) when (x.Retry)
        {
            // retry: request will go back into queue...
            Trace.WriteLine($"provider {provider} retryable error on transcript {transcript}: {x.Message}");
            requeue = true;
        }
        catch (Exception x)
        {
            // other error: quarantine transcript (move to another folder, and draw
            // attention to it)
            Trace.WriteLine($"provider {provider} error {x.GetType().FullName} / {x.InnerException?.GetType().FullName} on transcript {transcript}: {x.Message}");
            // Non-retryable TranscriptionExceptions also land here, as does any other exception
            // from the provider or the file operations.
            Quarantine(requestPath);
        }
        finally
        {
            // The claim is kept while the request is queued again, so a scan can't enqueue a second
            // copy; it is released once the request is finished or quarantined.
            if (requeue)
            {
                Trace.WriteLine($"provider {provider} returns to queue transcript {transcript}");
                // The sleep runs on this provider's thread while it is outside the idle list, so
                // other idle providers can pick up the requeued request first.
                Enqueue(transcript);
                // cooldown: prevents being dispatched again right away (will idle instead)
                Thread.Sleep(3000);
            }
            else
                Release(requestPath);
        }
    }

    void Quarantine(string requestPath)
    {
        try
        {
            string quarantinePath = Path.Combine(
                QuarantineDir!,
                Path.GetFileName(requestPath)
            );
            Trace.WriteLine("quarantine " + quarantinePath);
            // File.Move throws if the target exists, so an earlier quarantined copy with the same
            // name is replaced.
            if (File.Exists(quarantinePath))
                File.Delete(quarantinePath);
            File.Move(requestPath, quarantinePath);
        }
        catch (Exception x)
        {
            // Errors are only logged; the request file then stays where it was.
            Trace.WriteLine($"error quarantining {requestPath}: {x}");
        }
    }

    Transcript? WaitForWork(TranscriptionProvider provider, Func<bool> isAlive)
    {
        lock (_Lock)
        {
            _Idle.Add(provider);
            // sort so the fastest idle provider comes first
            _Idle.Sort((a, b) =>
                (b.Info?.Speed ?? 0.1m).CompareTo(a.Info?.Speed ?? 0.1m)
            );

            while (isAlive())
            {
                // Only the fastest idle provider may take work, so slower ones keep waiting while
                // it is free. When the queue is empty, every provider blocks here. Taking work wakes
                // the others, since the new head may have looked already and gone back to waiting.
                if (_Pending.Count > 0 && _Idle.Count > 0 && ReferenceEquals(_Idle[0], provider))
                {
                    _Idle.RemoveAt(0);
                    Monitor.PulseAll(_Lock);
                    return _Pending.Dequeue();
                }
                // Wait releases the lock until a pulse. isAlive is checked again only after
                // waking, so a provider marked Gone leaves this loop only once the lock is pulsed.
                Monitor.Wait(_Lock);
            }

            // Take the provider off the idle list, or it would stay at the head and block dispatch
            // to the others, and wake them, since one may have gone back to waiting behind it.
            _Idle.Remove(provider);
            Monitor.PulseAll(_Lock);

            return null;
        }
    }
}
