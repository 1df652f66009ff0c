namespace EvlaVio.Core.Services;

/// <summary>The app's data folder (ApplicationData/VaultNX), beside settings.json.</summary>
internal static class AppDataFolder
{
    public static string Path => System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VaultNX");

    /// <summary>The path of a file in the folder, creating the folder.</summary>
    public static string File(string name)
    {
        var dir = Path;
        Directory.CreateDirectory(dir);
        return System.IO.Path.Combine(dir, name);
    }
}
