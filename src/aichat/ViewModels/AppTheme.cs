/*
 * Defines the three theme choices, System, Light and Dark, as an enum.
 */
using Avalonia.Styling;
using aichat.Models;
using aichat.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using FluentIcons.Common;
using System.Text.Json;

namespace aichat.ViewModels;

public enum AppTheme { System, Light, Dark }
