/*
 * Edits copies of an AppConfig's values as observable properties, so changes stay local until Save
 * writes them into the shared AppConfig instance, persists it through IConfigService and raises
 * CloseRequested; Cancel only raises CloseRequested. RefreshModelsAsync asks ILLMService for model
 * names using the current BaseUrl and ApiToken and refills ModelOptions.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using aichat.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace aichat.ViewModels;

public partial class SettingsViewModel : ViewModelBase
{
    public event Action? CloseRequested;

    public ObservableCollection<string> ModelOptions { get; } = new();

    private readonly AppConfig _config;
    private readonly IConfigService _configService;
    private readonly ILLMService _llmService;
    /// <summary>
    /// Tracks the latest model fetch so a new refresh can cancel it; it is replaced on every call.
    /// </summary>
    private CancellationTokenSource? _modelsCts;

    [ObservableProperty] private string _baseUrl;
    [ObservableProperty] private string _model;
    [ObservableProperty] private double _temperature;
    [ObservableProperty] private int _maxTokens;
    [ObservableProperty] private string _systemPrompt;
    [ObservableProperty] private string _apiToken;

    public SettingsViewModel(AppConfig config, IConfigService configService, ILLMService llmService)
    {
        _config = config;
        _configService = configService;
        _llmService = llmService;
        _baseUrl = config.BaseUrl;
        _model = config.Model;
        _temperature = config.Temperature;
        _maxTokens = config.MaxTokens;
        _systemPrompt = config.SystemPrompt;
        _apiToken = config.ApiToken;
    }

    /// <summary>
    /// Fetches available models from the server and populates ModelOptions.
    /// Has a 10s cancellation timeout.
    /// Preserves the current model selection after fetch.
    /// </summary>
    public async Task RefreshModelsAsync()
    {
        // Signals any earlier fetch to stop before a fresh 10-second token is created.
        _modelsCts?.Cancel();
        _modelsCts?.Dispose();
        _modelsCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));

        try
        {
            var models = await _llmService.GetModelsAsync(BaseUrl, ApiToken, _modelsCts.Token);
            // Read before the list is cleared and assigned back afterwards, even when the fetched
            // list no longer contains it.
            var previousModel = Model;

            ModelOptions.Clear();
            foreach (var m in models)
                ModelOptions.Add(m);

            // Preserve selection
            Model = previousModel;
        }
        catch (Exception ex) when (ex is OperationCanceledException or LlmException)
        {
            // Cancelled or the server failed — leave ModelOptions as-is
        }
    }

    [RelayCommand]
    private async Task Save()
    {
        _config.BaseUrl = BaseUrl;
        _config.Model = Model;
        _config.Temperature = Temperature;
        _config.MaxTokens = MaxTokens;
        _config.SystemPrompt = SystemPrompt;
        _config.ApiToken = ApiToken;

        // CloseRequested fires only after the save completes; if SaveAsync throws, the dialog
        // stays open while _config already holds the new values.
        await _configService.SaveAsync(_config);
        CloseRequested?.Invoke();
    }

    [RelayCommand]
    private void Cancel()
    {
        CloseRequested?.Invoke();
    }
}
