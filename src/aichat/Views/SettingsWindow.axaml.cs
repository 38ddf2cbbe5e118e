/*
 * Closes this window when its SettingsViewModel asks, and refreshes the view model's models when
 * the drop-down handler runs.
 */
using System;
using Avalonia.Controls;
using aichat.ViewModels;

namespace aichat.Views;

public partial class SettingsWindow : Window
{
    private SettingsViewModel? _viewModel;

    public SettingsWindow()
    {
        InitializeComponent();
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);

        // Detach the previous view model first, so a replaced DataContext can no longer close this
        // window.
        if (_viewModel is not null)
        {
            _viewModel.CloseRequested -= Close;
            _viewModel = null;
        }

        if (DataContext is SettingsViewModel vm)
        {
            _viewModel = vm;
            vm.CloseRequested += Close;
        }
    }

    /// <summary>
    /// Async void matches the event-handler signature, so nothing awaits this handler.
    /// </summary>
    private async void ModelDropDownOpened(object? sender, EventArgs e)
    {
        if (_viewModel is not null)
            await _viewModel.RefreshModelsAsync();
    }
}
