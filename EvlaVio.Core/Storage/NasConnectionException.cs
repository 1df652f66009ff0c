namespace EvlaVio.Core.Storage;

/// <summary>The NAS could not be reached, refused the login or the share, or the session is down.</summary>
public sealed class NasConnectionException : Exception
{
    public NasConnectionException(string message) : base(message) { }
}
