/*
 * Starts the app: loads the XAML, then creates and initializes the database service, loads the
 * configuration and builds the API service from it. On a classic desktop lifetime, it builds the
 * main view model from these, loads its chats, then shows the main window bound to it.
 */
using System;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Controls;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using aichat.ViewModels;
using aichat.Views;
using aichat.Services;
using aichat.Models;

namespace aichat;

public class App : Avalonia.Application
{
    private IDatabaseService? _databaseService;

    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override async void OnFrameworkInitializationCompleted()
    {
        // Initialize database first
        _databaseService = new DatabaseService();
        // Awaited before the view model is built, so the chat loading below reads an initialized
        // store.
        await _databaseService.InitializeAsync();

        var configService = new ConfigService();
        var config = await configService.LoadAsync();
        var openAIService = new OpenAPIServiceBase(config);

        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var viewModel = new MainViewModel(_databaseService, configService, openAIService, config);
            await viewModel.LoadChatsAsync();
            desktop.MainWindow = new MainWindow
            {
                DataContext = viewModel,
            };
            desktop.MainWindow.Show();
        }

        // The base call runs only after every await above has finished.
        base.OnFrameworkInitializationCompleted();
    }
}
