namespace aichat.Models;

public class Message
{
    public int Id { get; set; }
    public int ChatId { get; set; }
    public string Text { get; set; } = string.Empty;
    /// <summary>"user" or "assistant".</summary>
    public string Sender { get; set; } = "user";
    public DateTime DateCreate { get; set; }
    /// <summary>An inline error: shown, never saved nor sent.</summary>
    public bool IsError { get; set; }

    public bool IsUser => Sender == "user";
    public bool IsAssistant => Sender == "assistant";
    public string TimeText => DateCreate.ToString("HH:mm");
}
