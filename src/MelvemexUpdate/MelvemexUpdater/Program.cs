/*
 * Entry point that parses options, opens a log next to the result file, then runs a fixed
 * handshake. It writes the ready marker, prepares the package, writes the staged marker, waits for
 * the client to exit and only then applies. Any exception along the way becomes a failed result
 * carrying its message, the UpdateException code if present, and the log path. The result is
 * written as camelCase JSON and mapped to exit code 0 or 1; invalid options give 2 with no result
 * file.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace MelvemexUpdater;

/// <summary>入口：客户端启动升级器应用更新包，结果写入 --result 文件。</summary>
internal static class Program
{
    private const string Usage =
        "用法: MelvemexUpdater --package <更新包.zip> --current-root <当前运行根目录> --result <结果文件.json>\n"
        + "  [--install-root <安装根目录，默认同 --current-root>] [--pid <客户端进程 id>]\n"
        + "  [--wait-seconds <等待客户端退出的秒数，默认 120>] [--ready-file <就绪文件>]\n"
        + "  [--staged-file <暂存完成标记文件>] [--elevated]";

    public static int Main(string[] args)
    {
        // A null result means required options were missing or unusable; nothing is written to
        // disk in that case.
        var options = ApplyOptions.Parse(args);
        if (options == null)
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }

        // The result directory may not exist yet, and the log lives in it as well.
        var resultDir = Path.GetDirectoryName(options.ResultPath)!;
        Directory.CreateDirectory(resultDir);
        var log = new UpdateLog(Path.Combine(resultDir, "melvemex-update.log"));
        log.Info($"启动: package={options.PackagePath} currentRoot={options.CurrentRoot} "
            + $"installRoot={options.InstallRoot} pid={options.ClientPid} "
            + $"waitSeconds={options.WaitTimeoutSeconds} elevated={options.Elevated}");

        var engine = new ApplyEngine(log);
        UpdateResult result;
        try
        {
            // Preparation happens while the client may still run; Apply touches the installation
            // only after the wait returns. If Prepare throws, the staged marker is never written.
            WriteMarker(options.ReadyFilePath);
            engine.Prepare(options);
            WriteMarker(options.StagedFilePath);
            WaitForClientExit(options.ClientPid, options.WaitTimeoutSeconds);
            result = engine.Apply(options);
        }
        catch (Exception ex)
        {
            log.Error("升级失败，安装目录未改动", ex);
            // Success stays false, and Version and PreviousVersion stay empty on failure.
            result = new UpdateResult
            {
                Message = ex.Message,
                Code = (ex as UpdateException)?.Code,
                LogPath = log.FilePath
            };
        }

        // Web defaults give camelCase property names; UTF8Encoding(false) writes no byte-order
        // mark.
        File.WriteAllText(
            options.ResultPath,
            JsonSerializer.Serialize(result, new JsonSerializerOptions(JsonSerializerDefaults.Web)),
            new UTF8Encoding(false));
        return result.Success ? 0 : 1;
    }

    /// <summary>写就绪/暂存标记文件，客户端据此推进握手。</summary>
    private static void WriteMarker(string? path)
    {
        // Each marker is optional; its content is the local time in round-trip format.
        if (path == null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, DateTime.Now.ToString("O"));
    }

    /// <summary>等客户端进程退出；进程不存在视为已退出，超时则中止。</summary>
    private static void WaitForClientExit(int pid, int timeoutSeconds)
    {
        // A pid of zero or below means there is no client to wait for.
        if (pid <= 0) return;
        try
        {
            // GetProcessById throws ArgumentException when no process has that id, which counts as
            // already exited.
            using var process = Process.GetProcessById(pid);
            // WaitForExit returns false on timeout, which falls through to the throw.
            if (process.WaitForExit(TimeSpan.FromSeconds(timeoutSeconds))) return;
        }
        catch (ArgumentException)
        {
            return;
        }

        throw new UpdateException($"等待客户端进程 {pid} 退出超时（{timeoutSeconds} 秒）");
    }
}
