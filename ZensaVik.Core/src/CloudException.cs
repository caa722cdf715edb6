/*
 * Defines the error raised when the server refuses a call. It carries the message plus an HTTP
 * status, an optional stable code, a management page and a refused file number.
 */
namespace ZensaVik.Core;

public sealed partial class CloudClient
{
}

/// <summary>A call the server did not accept. The client shows the message and nothing else.</summary>
public sealed class CloudException : Exception
{
    /// <summary>
    /// Only FileIndex is missing from the constructor. A thrower sets it in an object initializer,
    /// and every other value is fixed here.
    /// </summary>
    public CloudException(string message, int status = 0, string? code = null, string? manageUrl = null, Exception? inner = null) : base(message, inner)
    {
        Status = status;
        Code = code;
        ManageUrl = manageUrl;
    }

    /// <summary>The HTTP code. Zero when there was none.</summary>
    public int Status { get; }

    /// <summary>The stable code the server attached, when it gave one.</summary>
    public string? Code { get; }

    /// <summary>The page the server pointed to, when it gave one.</summary>
    public string? ManageUrl { get; }

    /// <summary>The number of the file the server refused, when it gave one.</summary>
    public int? FileIndex { get; init; }
}
