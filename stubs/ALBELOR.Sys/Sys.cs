// Stand-in for the maker's ALBELOR.Sys library, which no registry serves: only the members that
// Transcriber.Master calls, written from those callers.
using System.Text.Json;

namespace ALBELOR.Sys;

/// <summary>
/// Thread helpers.
/// </summary>
public static class Tools
{
    /// <summary>
    /// Starts a named background thread that runs the given operation.
    /// </summary>
    /// <param name="name">The thread name.</param>
    /// <param name="operation">The operation to run.</param>
    /// <returns>The started thread.</returns>
    public static Thread StartBackgroundThread(string name, Action operation)
    {
        Thread thread = new(() => operation()) { Name = name, IsBackground = true };
        thread.Start();
        return thread;
    }
}

/// <summary>
/// JSON file helpers.
/// </summary>
public static class JsonHelper
{
    static readonly JsonSerializerOptions _Options = new() { WriteIndented = true };

    /// <summary>
    /// Writes a value as JSON to a file.
    /// </summary>
    /// <param name="value">The value to write.</param>
    /// <param name="path">The file path.</param>
    /// <param name="overwrite">Whether an existing file is replaced.</param>
    /// <param name="throwOnError">Whether a failure throws rather than returning false.</param>
    /// <returns>True if the file was written.</returns>
    public static bool Save<T>(T value, string path, bool overwrite, bool throwOnError)
    {
        try
        {
            using FileStream stream = new(path, overwrite ? FileMode.Create : FileMode.CreateNew);
            JsonSerializer.Serialize(stream, value, _Options);
            return true;
        }
        catch (Exception) when (!throwOnError)
        {
            return false;
        }
    }
}
