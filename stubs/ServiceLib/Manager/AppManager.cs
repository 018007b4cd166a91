// Stand-in for the outside ServiceLib library: holds the ServiceLib configuration, loaded from and
// saved to a JSON file in the program's config folder.
using System.Text.Json;
using ServiceLib.Common;
using ServiceLib.Models;

namespace ServiceLib.Manager;

public class AppManager
{
    private static readonly Lazy<AppManager> _instance = new(() => new AppManager());
    public static AppManager Instance => _instance.Value;

    private static string ConfigFile => Utils.GetConfigPath("guiConfig.json");

    /// <summary>Null until InitConfig has run.</summary>
    public Config? Config { get; private set; }

    /// <summary>Loads the configuration; a missing or unreadable file gives the defaults.</summary>
    public Config InitConfig()
    {
        try
        {
            Config = JsonSerializer.Deserialize<Config>(File.ReadAllText(ConfigFile));
        }
        catch (Exception ex) when (ex is IOException or JsonException)
        {
        }
        return Config ??= new Config();
    }

    public bool SaveConfig()
    {
        try
        {
            File.WriteAllText(ConfigFile, JsonSerializer.Serialize(Config, new JsonSerializerOptions { WriteIndented = true }));
            return true;
        }
        catch (IOException)
        {
            return false;
        }
    }
}
