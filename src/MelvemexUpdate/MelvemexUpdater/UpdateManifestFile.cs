namespace MelvemexUpdater;

/// <summary>清单中的一个文件条目。</summary>
internal sealed class UpdateManifestFile
{
    /// <summary>相对路径，以 '/' 分隔，同时是 zip 内的条目名。</summary>
    public string Path { get; set; } = string.Empty;

    /// <summary>文件内容的 sha256（十六进制）。</summary>
    public string Sha256 { get; set; } = string.Empty;

    /// <summary>文件字节数；0 表示未给出，不校验大小。</summary>
    public long Size { get; set; }

    /// <summary>是否打进了包里；增量包未打包的文件为 false，取自现网安装目录。</summary>
    public bool Included { get; set; } = true;
}
