/*
 * Holds the settings for the updater's apply mode and builds them from raw command-line arguments.
 * Parse requires the package, current root and result path, falls back to the current root for the
 * install root, makes every supplied path absolute, and returns null when a required value is
 * missing.
 */
namespace MelvemexUpdater;

/// <summary>MelvemexUpdater 应用模式的命令行参数。</summary>
internal sealed class ApplyOptions
{
    /// <summary>更新包路径（zip）。</summary>
    public required string PackagePath { get; init; }

    /// <summary>当前运行根目录。</summary>
    public required string CurrentRoot { get; init; }

    /// <summary>安装根目录。</summary>
    public required string InstallRoot { get; init; }

    /// <summary>父客户端进程 id。</summary>
    public int ClientPid { get; init; }

    /// <summary>结果文件路径。</summary>
    public required string ResultPath { get; init; }

    /// <summary>就绪文件路径。</summary>
    public string? ReadyFilePath { get; init; }

    /// <summary>暂存标记文件路径。</summary>
    public string? StagedFilePath { get; init; }

    /// <summary>等待超时秒数。</summary>
    public int WaitTimeoutSeconds { get; init; } = 120;

    /// <summary>是否以 --elevated 启动。</summary>
    public bool Elevated { get; init; }

    /// <summary>
    /// Unknown arguments are ignored, and a flag given twice keeps its last value.
    /// </summary>
    public static ApplyOptions? Parse(string[] args)
    {
        string? packagePath = null;
        string? currentRoot = null;
        string? installRoot = null;
        string? resultPath = null;
        string? readyPath = null;
        string? stagedPath = null;
        var pid = 0;
        var elevated = false;
        var waitTimeoutSeconds = 120;

        // The index is declared outside the loop because the local Next function advances it to
        // consume the value that follows a flag.
        var i = 0;
        for (; i < args.Length; i++)
        {
            switch (args[i])
            {
                case "--package":
                    packagePath = Next();
                    break;
                case "--current-root":
                    currentRoot = Next();
                    break;
                case "--install-root":
                    installRoot = Next();
                    break;
                case "--result":
                    resultPath = Next();
                    break;
                case "--ready-file":
                    readyPath = Next();
                    break;
                case "--staged-file":
                    stagedPath = Next();
                    break;
                case "--pid":
                    // An unparsable pid or wait value leaves the default (0 or 120) in place, and
                    // the value is still consumed.
                    if (Next() is { } pidText && int.TryParse(pidText, out var pidValue))
                    {
                        pid = pidValue;
                    }
                    break;
                case "--wait-seconds":
                    if (Next() is { } timeoutText && int.TryParse(timeoutText, out var timeout))
                    {
                        waitTimeoutSeconds = timeout;
                    }
                    break;
                case "--elevated":
                    elevated = true;
                    break;
            }
        }

        // The install root and the ready and staged file paths are optional; only these three
        // values decide whether parsing succeeds.
        if (string.IsNullOrWhiteSpace(packagePath)
            || string.IsNullOrWhiteSpace(currentRoot)
            || string.IsNullOrWhiteSpace(resultPath))
        {
            return null;
        }

        // Relative paths resolve against the process's current directory at parse time, and a wait
        // of zero or less falls back to 120 seconds.
        return new ApplyOptions
        {
            PackagePath = Path.GetFullPath(packagePath),
            CurrentRoot = Path.GetFullPath(currentRoot),
            InstallRoot = Path.GetFullPath(string.IsNullOrWhiteSpace(installRoot)
                ? currentRoot : installRoot),
            ClientPid = pid,
            ResultPath = Path.GetFullPath(resultPath),
            ReadyFilePath = string.IsNullOrWhiteSpace(readyPath) ? null : Path.GetFullPath(readyPath),
            StagedFilePath = string.IsNullOrWhiteSpace(stagedPath)
                ? null
                : Path.GetFullPath(stagedPath),
            Elevated = elevated,
            WaitTimeoutSeconds = waitTimeoutSeconds <= 0 ? 120 : waitTimeoutSeconds
        };

        // Returns null when the flag is the last argument; for example, "x --package" leaves the
        // package path null, and Parse returns null.
        string? Next() => i + 1 < args.Length ? args[++i] : null;
    }
}
