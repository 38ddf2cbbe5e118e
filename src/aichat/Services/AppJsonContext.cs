using System.Text.Json;
using System.Text.Json.Serialization;

namespace aichat.Services;

[JsonSourceGenerationOptions(WriteIndented = true, PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(AppConfig))]
[JsonSerializable(typeof(ChatRequest))]
[JsonSerializable(typeof(ChatMessageDto))]
[JsonSerializable(typeof(ChatResponse))]
[JsonSerializable(typeof(Choice))]
[JsonSerializable(typeof(MessageContent))]
[JsonSerializable(typeof(ModelsResponse))]
[JsonSerializable(typeof(ModelItem))]
public partial class AppJsonContext : JsonSerializerContext
{
}
