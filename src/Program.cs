using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Transcriber.Common;
using Transcriber.Master.Providers;

namespace Transcriber.Master;

/// <summary>
/// Settings of the service, read from the file named on its command line.
/// </summary>
public class MasterConfig
{
    /// <summary>
    /// Gets or sets the directory polled for request files.
    /// </summary>
    public string RequestsDir { get; set; } = null!;
    /// <summary>
    /// Gets or sets the directory where transcripts are stored upon completion.
    /// </summary>
    public string TranscriptsDir { get; set; } = null!;
    /// <summary>
    /// Gets or sets the directory where defective requests are quarantined.
    /// </summary>
    public string QuarantineDir { get; set; } = null!;
    /// <summary>
    /// Gets or sets the settings of the providers, one provider each.
    /// </summary>
    public List<OpenAIConfig> Providers { get; set; } = [];
}

/// <summary>
/// The start of the service.
/// </summary>
public static class Program
{
    /// <summary>
    /// Starts the service from the settings file named by the first argument and polls its
    /// requests folder.
    /// </summary>
    /// <param name="args">The command line.</param>
    public static async Task Main(string[] args)
    {
        Trace.Listeners.Add(new ConsoleTraceListener());
        MasterConfig config = JsonSerializer.Deserialize<MasterConfig>(File.ReadAllText(args[0]))!;
        WorkDispatcher dispatcher = await Start(config);
        while (true)
        {
            Scan(config, dispatcher);
            await Task.Delay(2000);
        }
    }

    /// <summary>
    /// Creates the folders and registers one provider per provider setting.
    /// </summary>
    /// <param name="config">The settings.</param>
    /// <returns>The dispatcher of the providers.</returns>
    public static async Task<WorkDispatcher> Start(MasterConfig config)
    {
        Directory.CreateDirectory(config.RequestsDir);
        Directory.CreateDirectory(config.TranscriptsDir);
        Directory.CreateDirectory(config.QuarantineDir);

        WorkDispatcher dispatcher = new() { TranscriptsDir = config.TranscriptsDir, QuarantineDir = config.QuarantineDir };
        foreach (OpenAIConfig providerConfig in config.Providers)
        {
            OpenAITranscriber transcriber = new(providerConfig, new HttpClient());
            dispatcher.Register(new TranscriptionProvider { Transcriber = transcriber, Info = await transcriber.GetInfoAsync() });
        }
        return dispatcher;
    }

    /// <summary>
    /// Enqueues each request file of the requests folder that is not claimed yet.
    /// </summary>
    /// <param name="config">The settings.</param>
    /// <param name="dispatcher">The dispatcher.</param>
    public static void Scan(MasterConfig config, WorkDispatcher dispatcher)
    {
        foreach (string path in Directory.GetFiles(config.RequestsDir, "*.json"))
        {
            if (!dispatcher.TryClaim(path))
                continue;
            try
            {
                Transcript transcript = JsonSerializer.Deserialize<Transcript>(File.ReadAllText(path))!;
                transcript.FilePath = path;
                dispatcher.Enqueue(transcript);
            }
            catch (Exception x)
            {
                // A request that can't be read yet, such as one still being written, is tried
                // again on the next scan.
                Trace.WriteLine($"error reading request {path}: {x.Message}");
                dispatcher.Release(path);
            }
        }
    }
}
