namespace EvlaVio.Core.Storage;

/// <summary>vault.cfg was read but does not hold a usable vault configuration.</summary>
public sealed class VaultConfigCorruptException : Exception
{
    public VaultConfigCorruptException(string message, Exception? inner = null) : base(message, inner) { }
}
