/*
 * Holds the connection and generation settings that SettingsViewModel copies into editable fields
 * and writes back on save.
 */
using System.Text.Json.Serialization;

namespace aichat.Services;

public class AppConfig
{
    public string BaseUrl { get; set; } = "http://localhost:1234/v1";
    public string Model { get; set; } = "";
    public double Temperature { get; set; } = 0.7;
    public int MaxTokens { get; set; } = -1;
    public string SystemPrompt { get; set; } = "";
    public string ApiToken { get; set; } = "";
}
