using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace dIRC;

/// <summary>
/// dIRC's settings, kept as JSON in the user's application-data folder (dIRC\settings.json).
/// The connection identity is not saved between launches, so it stays out of the file.
/// </summary>
public sealed class AppSettings
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "dIRC", "settings.json");

    [JsonIgnore] public string Nick { get; set; } = "dIRCUser";
    [JsonIgnore] public string AltNick { get; set; } = "dIRCUser_";
    [JsonIgnore] public string UserName { get; set; } = "dirc";
    [JsonIgnore] public string RealName { get; set; } = "dIRC User";
    [JsonIgnore] public string Server { get; set; } = "irc.branebex.example";
    [JsonIgnore] public int Port { get; set; } = 6697;
    [JsonIgnore] public bool UseTls { get; set; } = true;
    [JsonIgnore] public string? AccountName { get; set; }
    public bool AutoReconnect { get; set; } = true;
    public bool Timestamps { get; set; } = true;
    public List<string> FavoriteChannels { get; set; } = new();
    public double WindowWidth { get; set; } = 960;
    public double WindowHeight { get; set; } = 640;
    public double? WindowLeft { get; set; }
    public double? WindowTop { get; set; }
    public float ChatFontSize { get; set; } = 9;
    public bool ChatFontBold { get; set; }

    /// <summary>
    /// A missing or unreadable file gives the defaults.
    /// </summary>
    public static AppSettings Load()
    {
        try
        {
            return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
        }
        catch
        {
            return new AppSettings();
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
