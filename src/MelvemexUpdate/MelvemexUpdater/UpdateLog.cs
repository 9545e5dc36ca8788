/*
 * Log that opens, appends one timestamped line and closes the file on every call, so nothing is
 * buffered and the file appears on the first write. Times are local with milliseconds, and Error
 * appends the exception's full text, stack trace included.
 */
using System.Text;

namespace MelvemexUpdater;

/// <summary>升级日志：按行追加带时间戳的 UTF-8 文本。</summary>
internal sealed class UpdateLog
{
    public UpdateLog(string filePath)
    {
        FilePath = filePath;
    }

    /// <summary>日志文件路径。</summary>
    public string FilePath { get; }

    public void Info(string message) => Write("INFO", message);

    public void Warn(string message) => Write("WARN", message);

    public void Error(string message, Exception exception) => Write("ERROR", message + ": " + exception);

    private void Write(string level, string message)
    {
        File.AppendAllText(
            FilePath,
            $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}",
            new UTF8Encoding(false));
    }
}
