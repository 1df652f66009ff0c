namespace EvlaVio.Core.Models;

/// <summary>Whether a vault entry is a file or a directory.</summary>
public enum VaultEntryType { File, Directory }
