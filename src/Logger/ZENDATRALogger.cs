/*
 * Writes timestamped debug messages to one plugin log file under /logs. Once that file grows past
 * 10 MiB it is moved to a single .bak archive. Callers can also read or delete the file. Every
 * instance shares one static cached path and one static semaphore, so writes, reads and clears
 * from any instance run one at a time. Writing happens only on instances built with showDebugInfo
 * set; reading and clearing always run.
 */
using MelveVo.Plugin.Marketplace.TikTokShop;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Marketplace.TikTokShop.Logger;

/// <summary>
/// Represents a ZENDATRALogger
/// </summary>
public class ZENDATRALogger
{
    /// <summary>
    /// 10 * 1024 * 1024 is 10,485,760 bytes, and a file strictly larger than this is archived
    /// before the next write.
    /// </summary>
    private const long MaxLogFileSize = 10 * 1024 * 1024;
    /// <summary>
    /// Static and sized 1, so it acts as one async mutex over all instances, guarding moves,
    /// appends, deletes and reads.
    /// </summary>
    private static readonly SemaphoreSlim _logFileLock = new(1, 1);

    private readonly bool _showDebugInfo;
    /// <summary>
    /// Filled on the first call to LogFilePath and never reset, so the path stays fixed for the
    /// life of the process.
    /// </summary>
    private static string? _logFilePath;

    public ZENDATRALogger(bool showDebugInfo = false)
    {
        _showDebugInfo = showDebugInfo;
    }

    private static string LogFilePath()
    {
        if (_logFilePath == null)
        {
            // Dots are stripped, and an empty result falls back to "log". For example, a system
            // name "A.B" gives /logs/ABlog.txt, with its archive at /logs/ABlog.bak.
            var systemName = PluginLog.SystemName.Replace(".", string.Empty);
            if (systemName.Length == 0)
                systemName = "log";

            var provider = EngineContext.Current.Resolve<INopFileProvider>();

            _logFilePath = provider.MapPath(@$"/logs/{systemName}log.txt");
        }

        return _logFilePath;
    }

    private static string LogArchiveFilePath()
    {
        return Path.ChangeExtension(LogFilePath(), ".bak");
    }

    public async Task LogMessageAsync(string message)
    {
        try
        {
            // Instances built without showDebugInfo drop the message before taking the lock or
            // touching the disk.
            if (!_showDebugInfo)
                return;

            // Uses local time in 12-hour form with AM/PM, with the message starting on the line
            // after the timestamp.
            message = $"{DateTime.Now:MM/dd/yyyy hh:mm:ss tt}{Environment.NewLine}{message}";

            await _logFileLock.WaitAsync();
            try
            {
                var logFile = new FileInfo(LogFilePath());
                // Moving over the existing archive keeps only the latest full file, and the append
                // below then creates a fresh log.
                if (logFile.Exists && logFile.Length > MaxLogFileSize)
                    File.Move(logFile.FullName, LogArchiveFilePath(), true);

                await using var fileStream = new FileStream(logFile.FullName, FileMode.Append, FileAccess.Write,
                    FileShare.ReadWrite | FileShare.Delete);
                await using var streamWriter = new StreamWriter(fileStream);
                await streamWriter.WriteLineAsync(message);
            }
            finally
            {
                _logFileLock.Release();
            }
        }

        catch
        {
            // Do nothing.
        }
    }

    /// <summary>
    /// Deletes both the log and its archive. It returns an empty string on success, or the
    /// exception message if a delete fails.
    /// </summary>
    public async Task<string> ClearLogFileAsync()
    {
        await _logFileLock.WaitAsync();
        try
        {
            foreach (var filePath in new[] { LogFilePath(), LogArchiveFilePath() })
            {
                if (File.Exists(filePath))
                    File.Delete(filePath);
            }

            return string.Empty;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
        finally
        {
            _logFileLock.Release();
        }
    }

    public string GetFileName()
    {
        return Path.GetFileName(LogFilePath());
    }

    public string GetLogFilePath()
    {
        return LogFilePath();
    }

    public async Task<(byte[] FileBytes, string ErrorMessage)> ReadAllBytesAsync()
    {
        await _logFileLock.WaitAsync();
        try
        {
            var path = LogFilePath();
            // A missing file returns null bytes with an empty message, while a read failure
            // returns the exception message.
            if (!File.Exists(path))
                return (default!, string.Empty);

            await using var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            await using var memoryStream = new MemoryStream();
            await fileStream.CopyToAsync(memoryStream);
            return (memoryStream.ToArray(), string.Empty);
        }
        catch (Exception ex)
        {
            return (default!, ex.Message);
        }
        finally
        {
            _logFileLock.Release();
        }
    }
}
