using System.Text.Json;

namespace aichat.Services;

/// <summary>
/// Keeps AppConfig as JSON in config.json beside aichat.db; with no file yet, the defaults.
/// </summary>
public class ConfigService : IConfigService
{
    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "aichat", "config.json");

    public async Task<AppConfig> LoadAsync()
    {
        if (!File.Exists(_path)) return new AppConfig();
        await using var stream = File.OpenRead(_path);
        return await JsonSerializer.DeserializeAsync(stream, AppJsonContext.Default.AppConfig) ?? new AppConfig();
    }

    public async Task SaveAsync(AppConfig config)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        await using var stream = File.Create(_path);
        await JsonSerializer.SerializeAsync(stream, config, AppJsonContext.Default.AppConfig);
    }
}
