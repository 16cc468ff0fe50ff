namespace Ralratec.Sdk;

/// <summary>
/// A streamed reply broke off while it was being read. Status 0 and
/// <see cref="RalratecApiException.NetworkErrorCode"/>, so it counts as transient.
/// </summary>
public sealed class RalratecStreamTransportException : RalratecApiException
{
    /// <summary>Wraps the failure that ended the read.</summary>
    public RalratecStreamTransportException(Exception inner)
        : base(0, NetworkErrorCode, "The Ralratec stream broke off: " + inner?.Message, inner: inner)
    {
    }
}
