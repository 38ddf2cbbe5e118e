using System.Text.Json.Serialization;

namespace aichat.Services;

// OpenAI-compatible wire shapes for /chat/completions and /models.

public class ChatRequest
{
    [JsonPropertyName("model")] public string Model { get; set; } = "";
    [JsonPropertyName("messages")] public List<ChatMessageDto> Messages { get; set; } = new();
    [JsonPropertyName("temperature")] public double Temperature { get; set; }
    [JsonPropertyName("max_tokens")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? MaxTokens { get; set; }
}

public class ChatMessageDto
{
    [JsonPropertyName("role")] public string Role { get; set; } = "";
    [JsonPropertyName("content")] public string Content { get; set; } = "";
}

public class ChatResponse
{
    [JsonPropertyName("choices")] public List<Choice>? Choices { get; set; }
}

public class Choice
{
    [JsonPropertyName("message")] public MessageContent? Message { get; set; }
}

public class MessageContent
{
    [JsonPropertyName("role")] public string? Role { get; set; }
    [JsonPropertyName("content")] public string? Content { get; set; }
}

public class ModelsResponse
{
    [JsonPropertyName("data")] public List<ModelItem>? Data { get; set; }
}

public class ModelItem
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
}
