/*
 * Writes the plug-in's debug lines, each stamped with UTC time, to one file under App_Data named
 * from PluginLog.Folder, but only when enabled at construction; clearing and reading work either
 * way. A static semaphore shared by every instance lets only one append, delete or read touch the
 * file at a time within the process.
 */
using System.Text;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Misc.ReviewsIo.Logger;

/// <summary>
/// The plug-in's debug log: a text file under the host's App_Data
/// </summary>
public class ZENDATRALogger
{
    private static readonly SemaphoreSlim _fileLock = new(1, 1);

    private readonly bool _enabled;
    private readonly string _logFilePath;

    public ZENDATRALogger(bool enabled)
    {
        _enabled = enabled;
        // Resolved once at construction through EngineContext, which must have been created first
        // or Current is null.
        _logFilePath = EngineContext.Current.Resolve<INopFileProvider>().MapPath($"~/App_Data/{PluginLog.Folder}.log");
    }

    public string GetLogFilePath() => _logFilePath;

    public async Task LogMessageAsync(string message)
    {
        if (!_enabled)
            return;

        await _fileLock.WaitAsync();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_logFilePath)!);
            await File.AppendAllTextAsync(_logFilePath,
                $"[{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} UTC] {message}{Environment.NewLine}", Encoding.UTF8);
        }
        finally
        {
            _fileLock.Release();
        }
    }

    public void ClearLogFile()
    {
        // Blocks the calling thread while another file operation holds the lock.
        _fileLock.Wait();
        try
        {
            if (File.Exists(_logFilePath))
                File.Delete(_logFilePath);
        }
        finally
        {
            _fileLock.Release();
        }
    }

    /// <summary>
    /// The log file's content, or null when there is no log file
    /// </summary>
    public async Task<byte[]> ReadAllBytesAsync()
    {
        await _fileLock.WaitAsync();
        try
        {
            return File.Exists(_logFilePath) ? await File.ReadAllBytesAsync(_logFilePath) : null;
        }
        finally
        {
            _fileLock.Release();
        }
    }
}
