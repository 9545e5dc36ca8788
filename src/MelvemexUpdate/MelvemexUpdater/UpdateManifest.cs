/*
 * Manifest model read from a package and from the install root. TryParse turns JSON into an
 * instance or null, and Validate lists human-readable problems with an empty list meaning valid.
 * IsDelta depends on per-file Included flags, and ToPlatformPath turns either separator into the
 * local one. Validate checks only presence of version, paths and hashes; matching them against zip
 * contents is left to callers.
 */
using System.Text.Json;

namespace MelvemexUpdater;

/// <summary>更新包根目录的 melvemex-update.json；也作为安装目录的版本记录。</summary>
internal sealed class UpdateManifest
{
    /// <summary>
    /// Web defaults match property names case-insensitively and use camelCase.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    /// <summary>目标版本号。</summary>
    public string Version { get; set; } = string.Empty;

    /// <summary>增量包的基线版本；为空时不检查现网版本。</summary>
    public string? BaseVersion { get; set; }

    /// <summary>目标版本的全部文件。</summary>
    public List<UpdateManifestFile> Files { get; set; } = [];

    /// <summary>有未打包的文件即为增量包。</summary>
    public bool IsDelta => Files.Any(f => !f.Included);

    /// <summary>检查清单，返回问题列表；合法时为空。</summary>
    public List<string> Validate()
    {
        var issues = new List<string>();
        if (string.IsNullOrWhiteSpace(Version)) issues.Add("缺少版本号 version");
        // A JSON null or empty list stops the check early, since per-file checks would have
        // nothing to report.
        if (Files is not { Count: > 0 })
        {
            issues.Add("文件列表 files 为空");
            return issues;
        }

        for (var i = 0; i < Files.Count; i++)
        {
            // The path is checked first; a missing sha256 is reported only for entries that have a
            // path. Entries are numbered from 1.
            if (string.IsNullOrWhiteSpace(Files[i].Path)) issues.Add($"第 {i + 1} 个文件缺少 path");
            else if (string.IsNullOrWhiteSpace(Files[i].Sha256)) issues.Add($"文件 {Files[i].Path} 缺少 sha256");
        }

        return issues;
    }

    /// <summary>解析清单 JSON；无法解析时返回 null。</summary>
    public static UpdateManifest? TryParse(string json)
    {
        try
        {
            // Only JsonException is caught; the JSON literal null also yields null.
            return JsonSerializer.Deserialize<UpdateManifest>(json, JsonOptions);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>把清单里 '/' 或 '\' 分隔的路径换成本系统的分隔符。</summary>
    public static string ToPlatformPath(string path)
    {
        // Backslashes become slashes first, then slashes become the local separator, e.g.
        // "b\\new.txt" becomes "b/new.txt" on Linux and "b\\new.txt" on Windows.
        return path.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar);
    }
}
