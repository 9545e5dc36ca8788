/*
 * Failure type whose message goes straight into the result; the optional Code lets a client tell
 * cases apart, and only the two-argument constructor sets it.
 */
namespace MelvemexUpdater;

/// <summary>升级过程中可预期的失败，消息直接写入结果文件。</summary>
internal sealed class UpdateException : Exception
{
    public UpdateException(string message) : base(message)
    {
    }

    public UpdateException(string message, string code) : base(message)
    {
        Code = code;
    }

    public UpdateException(string message, Exception innerException) : base(message, innerException)
    {
    }

    /// <summary>供客户端区分失败原因的错误码，如 DELTA_NOT_APPLICABLE。</summary>
    public string? Code { get; }
}
