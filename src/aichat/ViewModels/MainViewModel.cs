/*
 * Backs the main chat window. It keeps the chat list and the selected chat's message thread, saves
 * both through the database service and sends the thread to the LLM service for a reply. It talks
 * to the view only through events: focus requests, scroll-down notices, rename focus and opening
 * settings. Selecting a chat starts a message load. Every await that can outlast a chat switch is
 * followed by a check of the selected chat's id, so results never land in another chat's thread.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using aichat.Models;
using aichat.Services;
using Avalonia;
using Avalonia.Styling;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using FluentIcons.Common;

namespace aichat.ViewModels;

public partial class MainViewModel : ViewModelBase
{
	private readonly IDatabaseService _databaseService;
	private readonly IConfigService _configService;
	private readonly ILLMService _llmService;
	private readonly AppConfig _config;
	/// <summary>
	/// Set only while SendMessage is waiting for a reply; its finally block disposes it and sets it
	/// back to null.
	/// </summary>
	private CancellationTokenSource? _sendCts;
	/// <summary>
	/// Id of the chat whose reply is pending, so DeleteChat can cancel that request.
	/// </summary>
	private int? _activeChatId;

	public event Action? RequestFocusMessageInput;
	// Тред сообщений изменился (появилось новое сообщение/ошибка) — нужно проскроллить вниз.
	public event Action? MessagesChanged;
	// Находящийся в редактировании чат получил фокус для ввода имени.
	public event Action<Chat>? RequestRenameFocus;
	// Запросили окно настроек — вью подключает обработчик, открывающий окно.
	public event Action<SettingsViewModel>? RequestOpenSettings;

	public ObservableCollection<Chat> Items { get; } = new();
	public ObservableCollection<Message> Messages { get; } = new();

	[ObservableProperty]
	private Chat? _selectedChat;

	[ObservableProperty]
	private string _newMessage = string.Empty;

	[ObservableProperty]
	private bool _hasNoChats = true;

	[ObservableProperty]
	private bool _hasNoMessages = true;

	[ObservableProperty]
	private bool _isGenerating;

	[ObservableProperty]
	private AppTheme _selectedTheme;

	public Symbol SendButtonSymbol => IsGenerating ? Symbol.Stop : Symbol.Send;
	public string SendButtonToolTip => IsGenerating ? "Остановить генерацию" : "Отправить (Ctrl+Enter)";
	public Symbol ThemeSymbol => SelectedTheme switch
	{
		AppTheme.Light => Symbol.WeatherSunny,
		AppTheme.Dark => Symbol.WeatherMoon,
		_ => Symbol.DarkTheme
	};

	public MainViewModel(
		IDatabaseService databaseService,
		IConfigService configService,
		ILLMService llmService,
		AppConfig config)
	{
		_databaseService = databaseService;
		_configService = configService;
		_llmService = llmService;
		_config = config;

		// These handlers keep the empty-state flags in step with the collections; the flags start
		// true to match the empty collections.
		Items.CollectionChanged += (_, _) => HasNoChats = Items.Count == 0;
		Messages.CollectionChanged += (_, _) => HasNoMessages = Messages.Count == 0;
	}

	/// <summary>
	/// Picking the first chat starts its message load through OnSelectedChatChanged. An empty
	/// database gets a fresh chat, so the list is not left empty. Failures are swallowed, including
	/// those from CreateNewChat.
	/// </summary>
	public async Task LoadChatsAsync()
	{
		try
		{
			var chats = await _databaseService.GetChatsAsync();
			Items.Clear();
			foreach (var chat in chats)
			{
				Items.Add(chat);
			}

			if (Items.Count > 0)
			{
				SelectedChat = Items[0];
			}
			else
			{
				await CreateNewChat();
			}
		}
		catch (Exception)
		{
			// Ignore database errors for now
		}
	}

	/// <summary>
	/// Called without await from OnSelectedChatChanged, so several loads can overlap; the id checks
	/// below settle the race.
	/// </summary>
	public async Task LoadMessagesAsync(int chatId)
	{
		try
		{
			var msgs = await _databaseService.GetMessagesAsync(chatId);
			// A slower load for a chat that is no longer selected is dropped.
			if (SelectedChat?.Id != chatId) return;
			Messages.Clear();
			foreach (var msg in msgs)
			{
				Messages.Add(msg);
			}
			MessagesChanged?.Invoke();
		}
		catch (Exception)
		{
			// The previous chat's messages are not left under the selected one.
			if (SelectedChat?.Id == chatId) Messages.Clear();
		}
	}

	[RelayCommand]
	private async Task CreateNewChat()
	{
		// The number comes from the current count, not a counter, so names can repeat after
		// deletions: deleting "Чат 2" of three leaves two chats, and the next one is named "Чат 3"
		// again.
		var newChat = new Chat
		{
			Name = $"Чат {Items.Count + 1}",
			DateCreate = DateTime.Now
		};

		await _databaseService.SaveChatAsync(newChat);
		Items.Add(newChat);
		SelectedChat = newChat;
	}

	[RelayCommand]
	private async Task DeleteChat(Chat? chat)
	{
		if (chat is null || !Items.Contains(chat)) return;

		// Если удаляемый чат как раз генерирует ответ — останавливаем генерацию,
		// иначе чат пересоздастся повторным сохранением ответа (мёртвая запись).
		if (IsGenerating && _activeChatId == chat.Id)
		{
			_sendCts?.Cancel();
		}

		// The index is taken before removal so the neighbour that moves into that slot gets
		// selected. Deleting the last of three chats (index 2) leaves two chats, so the index is
		// clamped to 1.
		var index = Items.IndexOf(chat);
		Items.Remove(chat);

		await _databaseService.DeleteChatAsync(chat.Id);

		// The list is never left empty: deleting the only chat creates a new one.
		if (Items.Count == 0)
		{
			await CreateNewChat();
		}
		else
		{
			if (index >= Items.Count)
			{
				index = Items.Count - 1;
			}
			SelectedChat = Items[index];
		}

		FocusMessageInput();
	}

	[RelayCommand]
	private async Task DeleteSelectedChat()
	{
		if (SelectedChat is not null)
		{
			await DeleteChat(SelectedChat);
		}
	}

	[RelayCommand]
	private Task RenameSelectedChat()
	{
		return SelectedChat is null ? Task.CompletedTask : RenameChat(SelectedChat);
	}

	[RelayCommand]
	private Task RenameChat(Chat? chat)
	{
		if (chat == null) return Task.CompletedTask;

		// Only one chat is edited at a time; any other open editor is closed without committing.
		foreach (var other in Items)
		{
			if (!ReferenceEquals(other, chat) && other.IsEditing)
			{
				other.IsEditing = false;
			}
		}

		if (!ReferenceEquals(SelectedChat, chat))
		{
			SelectedChat = chat;
		}

		// The editor starts from the current name; CommitRenameAsync reads EditName back.
		chat.EditName = chat.Name;
		chat.IsEditing = true;

		RequestRenameFocus?.Invoke(chat);

		return Task.CompletedTask;
	}

	public async Task CommitRenameAsync(Chat? chat)
	{
		// The IsEditing guard makes a repeated commit, or a commit after CancelRename, do nothing.
		if (chat == null || !chat.IsEditing) return;

		chat.IsEditing = false;
		var trimmed = TextSanitizer.TrimNonPrintable(chat.EditName);

		// An empty name ends editing but keeps the old name.
		if (string.IsNullOrEmpty(trimmed)) return;

		var oldName = chat.Name;
		chat.Name = trimmed;
		try
		{
			await _databaseService.UpdateChatAsync(chat);
		}
		catch (Exception)
		{
			// The database keeps the old name, so the list shows it again.
			chat.Name = oldName;
		}
	}

	public void CancelRename(Chat? chat)
	{
		if (chat == null || !chat.IsEditing) return;
		chat.IsEditing = false;
	}

	[RelayCommand]
	private async Task SendMessage()
	{
		// Guards against starting a second request while one is running. A chat must be selected.
		if (IsGenerating || string.IsNullOrWhiteSpace(NewMessage) || SelectedChat == null) return;

		var text = TextSanitizer.TrimNonPrintable(NewMessage);
		// A message made only of non-printable characters can pass the first check but be empty
		// once trimmed.
		if (string.IsNullOrWhiteSpace(text)) return;

		var chatId = SelectedChat.Id;

		var userMessage = new Message
		{
			ChatId = chatId,
			Text = text,
			Sender = "user",
			DateCreate = DateTime.Now
		};

		await _databaseService.SaveMessageAsync(userMessage);

		// Чат могли переключить/удалить, пока идёт async-сохранение — тогда больше
		// новые сообщения не показываем (иначе появятся в чужом чате).
		if (SelectedChat?.Id != chatId) return;

		Messages.Add(userMessage);
		MessagesChanged?.Invoke();

		NewMessage = string.Empty;

		// Any leftover source is cancelled and disposed before the new one takes its place.
		_sendCts?.Cancel();
		_sendCts?.Dispose();
		_sendCts = new CancellationTokenSource();
		_activeChatId = chatId;
		IsGenerating = true;

		// A snapshot of the thread, including the message just added, so later changes to Messages
		// do not reach the request.
		var history = Messages.ToList();

		try
		{
			var reply = await _llmService.SendAsync(history, _sendCts.Token);

			var assistantMessage = new Message
			{
				ChatId = chatId,
				Text = TextSanitizer.TrimNonPrintable(reply),
				Sender = "assistant",
				DateCreate = DateTime.Now
			};

			await _databaseService.SaveMessageAsync(assistantMessage);

			// The reply is saved either way, so a chat that was switched away from shows it when
			// it is loaded again.
			if (SelectedChat?.Id != chatId) return;

			Messages.Add(assistantMessage);
		}
		catch (OperationCanceledException)
		{
			// Отмена пользователем — молча.
		}
		catch (Exception ex)
		{
			// Errors are shown but not saved, so they vanish when the chat is reloaded.
			if (SelectedChat?.Id != chatId) return;

			Messages.Add(new Message
			{
				ChatId = chatId,
				Sender = "assistant",
				Text = ex.ToString(),
				IsError = true,
				DateCreate = DateTime.Now
			});
		}
		finally
		{
			// Resetting IsGenerating switches the button back to Send through
			// OnIsGeneratingChanged.
			IsGenerating = false;
			_sendCts?.Dispose();
			_sendCts = null;
			_activeChatId = null;

			// Сообщение ответа/ошибки в том же чате что и вопрос — проскроллим вниз.
			MessagesChanged?.Invoke();
		}
	}

	[RelayCommand]
	private async Task SendOrCancel()
	{
		if (IsGenerating)
		{
			CancelRequest();
		}
		else
		{
			await SendMessage();
		}
	}

	private void CancelRequest()
	{
		// This only signals the token. SendMessage's catch and finally do the cleanup once the
		// pending call ends.
		if (IsGenerating)
		{
			_sendCts?.Cancel();
		}
	}

	[RelayCommand]
	private void FocusMessageInput()
	{
		RequestFocusMessageInput?.Invoke();
	}

	[RelayCommand]
	private void CycleTheme()
	{
		// Dark wraps back to System and every other value steps to the next AppTheme member, so the
		// cycle follows the enum's declaration order.
		SelectedTheme = SelectedTheme == AppTheme.Dark ? AppTheme.System : SelectedTheme + 1;

		if (Application.Current is not null)
		{
			// System maps to Default, which leaves the variant to Avalonia's default choice.
			Application.Current.RequestedThemeVariant = SelectedTheme switch
			{
				AppTheme.Light => ThemeVariant.Light,
				AppTheme.Dark => ThemeVariant.Dark,
				_ => ThemeVariant.Default
			};
		}
	}

	[RelayCommand]
	private void OpenSettings()
	{
		// A new settings view model each time, sharing this instance's config and services.
		var vm = new SettingsViewModel(_config, _configService, _llmService);
		RequestOpenSettings?.Invoke(vm);
	}

	partial void OnSelectedChatChanged(Chat? value)
	{
		if (value != null)
		{
			// The task is discarded; LoadMessagesAsync catches its own errors.
			_ = LoadMessagesAsync(value.Id);
		}
		else
		{
			Messages.Clear();
		}
	}

	partial void OnIsGeneratingChanged(bool value)
	{
		// These properties are computed from IsGenerating, so their change is raised by hand.
		OnPropertyChanged(nameof(SendButtonSymbol));
		OnPropertyChanged(nameof(SendButtonToolTip));
	}

	partial void OnSelectedThemeChanged(AppTheme value)
	{
		OnPropertyChanged(nameof(ThemeSymbol));
	}
}
