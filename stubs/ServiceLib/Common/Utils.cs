// Stand-in for the outside ServiceLib library: the path helpers that PRILEDEX calls.
namespace ServiceLib.Common;

public static class Utils
{
    /// <summary>The program's folder.</summary>
    public static string StartupPath() => AppContext.BaseDirectory;

    public static string? GetExePath() => Environment.ProcessPath;

    /// <summary>The program's config folder (settings, database, PAC file), created when missing.</summary>
    public static string GetConfigPath(string name = "") => InFolder("guiConfigs", name);

    /// <summary>The folder of the core's config files, created when missing.</summary>
    public static string GetBinConfigPath(string name = "") => InFolder("binConfigs", name);

    /// <summary>The folder of the core binaries and geo files, created when missing.</summary>
    public static string GetBinPath(string name = "") => InFolder("bin", name);

    private static string InFolder(string folder, string name)
    {
        var dir = Directory.CreateDirectory(Path.Combine(StartupPath(), folder)).FullName;
        return Path.Combine(dir, name);
    }
}
