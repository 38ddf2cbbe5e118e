/*
 * Declares asynchronous loading and saving of one AppConfig value.
 */
using aichat.Models;

namespace aichat.Services;

public interface IConfigService
{
    Task<AppConfig> LoadAsync();
    Task SaveAsync(AppConfig config);
}
