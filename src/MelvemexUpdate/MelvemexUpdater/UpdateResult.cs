namespace MelvemexUpdater;

/// <summary>写给客户端的结果文件内容（camelCase JSON）。</summary>
internal sealed class UpdateResult
{
    /// <summary>是否成功（含"已是最新版本"）。</summary>
    public bool Success { get; set; }

    /// <summary>给用户看的结果说明或失败原因。</summary>
    public string Message { get; set; } = string.Empty;

    /// <summary>更新包的目标版本。</summary>
    public string Version { get; set; } = string.Empty;

    /// <summary>应用前的现网版本；无清单时为空。</summary>
    public string PreviousVersion { get; set; } = string.Empty;

    /// <summary>失败时的错误码，见 <see cref="UpdateException.Code"/>。</summary>
    public string? Code { get; set; }

    /// <summary>本次升级的日志文件路径。</summary>
    public string LogPath { get; set; } = string.Empty;
}
