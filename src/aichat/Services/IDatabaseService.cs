/*
 * Declares asynchronous storage of chats and their messages: messages are listed and bulk-deleted
 * by their chat id, while a single message is deleted by its own id.
 */
using aichat.Models;

namespace aichat.Services;

public interface IDatabaseService
{
    Task InitializeAsync();

    Task<List<Chat>> GetChatsAsync();
    Task<int> SaveChatAsync(Chat chat);
    Task<int> UpdateChatAsync(Chat chat);
    Task<int> DeleteChatAsync(int chatId);

    Task<List<Message>> GetMessagesAsync(int chatId);
    Task<int> SaveMessageAsync(Message message);
    Task<int> DeleteMessageAsync(int id);
    Task<int> DeleteMessagesByChatIdAsync(int chatId);
}
