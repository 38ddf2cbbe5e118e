/*
 * Code-behind for the main chat window, which handles its own minimize, maximize and close buttons
 * and title-bar dragging. It also reacts to events from the MainViewModel set as DataContext:
 * scrolling messages to the end, focusing the message box, focusing a chat's rename box and
 * opening settings as a modal dialog. Most focus and scroll work is posted to the UI dispatcher at
 * Background priority, so it runs after pending layout has created the controls it needs. A
 * tunnel-phase key handler turns Enter in the chat list into a jump to the message input.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using aichat.ViewModels;

namespace aichat.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        // Registered for the tunnel phase so the window sees KeyDown before the focused child, and
        // marking it handled there keeps the key from reaching that child.
        AddHandler(InputElement.KeyDownEvent, OnWindowKeyDown, RoutingStrategies.Tunnel);

        // обновляем иконку кнопки развернуть/восстановить при изменении состояния окна
        PropertyChanged += (_, e) =>
        {
            // Only WindowState changes refresh the icon, so the icon follows the state however it
            // was changed.
            if (e.Property == Avalonia.Controls.Window.WindowStateProperty)
                UpdateMaximizeIcon();
        };

        // при открытии — фокус на активный чат
        Opened += OnWindowOpened;
    }

    void OnWindowOpened(object? sender, EventArgs e)
    {
        // Nothing is focused at open when no chat is selected.
        if (DataContext is MainViewModel vm && vm.SelectedChat != null)
            FocusChatListItem(vm.SelectedChat);
    }

    // --- Event subscription ---

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        if (DataContext is MainViewModel vm)
        {
            // Removing before adding keeps a handler from being attached twice when the same view
            // model is assigned again.
            vm.MessagesChanged -= OnMessagesChanged;
            vm.RequestFocusMessageInput -= OnRequestFocusMessageInput;
            vm.RequestRenameFocus -= OnRequestRenameFocus;
            vm.RequestOpenSettings -= OnRequestOpenSettings;

            vm.MessagesChanged += OnMessagesChanged;
            vm.RequestFocusMessageInput += OnRequestFocusMessageInput;
            vm.RequestRenameFocus += OnRequestRenameFocus;
            vm.RequestOpenSettings += OnRequestOpenSettings;
        }
    }

    // --- Window chrome buttons ---

    void OnMinimizeClick(object? sender, RoutedEventArgs e) =>
        WindowState = WindowState.Minimized;

    void OnMaximizeRestoreClick(object? sender, RoutedEventArgs e) =>
        WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized;

    void OnCloseClick(object? sender, RoutedEventArgs e) =>
        Close();

    void OnTitleBarPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Only the left button starts a window drag.
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
            BeginMoveDrag(e);
    }

    void UpdateMaximizeIcon()
    {
        // Обновляем иконку кнопки через x:Name="MaximizeIcon"
        if (MaximizeIcon is { } icon)
            icon.Symbol = WindowState == WindowState.Maximized
                ? FluentIcons.Common.Symbol.ScaleFill       // восстановить
                : FluentIcons.Common.Symbol.FullScreenMaximize; // развернуть
    }

    // --- Chat scroll ---

    void OnMessagesChanged()
    {
        // Background priority lets newly added message items be laid out first, so ScrollToEnd
        // reaches the real end.
        Dispatcher.UIThread.Post(
            () => MessagesScroll?.ScrollToEnd(),
            DispatcherPriority.Background);
    }

    void OnRequestFocusMessageInput()
    {
        Dispatcher.UIThread.Post(
            () => MessageTextBox?.Focus(),
            DispatcherPriority.Background);
    }

    // --- Chat list: rename ---

    void OnRenameKeyDown(object? sender, KeyEventArgs e)
    {
        if (sender is not TextBox tb || tb.DataContext is not Models.Chat chat) return;
        if (DataContext is not MainViewModel vm) return;

        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            // CommitRenameAsync is not awaited, so focus returns to the list item at once while
            // the commit runs.
            vm.CommitRenameAsync(chat);
            FocusChatListItem(chat);
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            vm.CancelRename(chat);
            FocusChatListItem(chat);
        }
    }

    /// <summary>Focuses the ListBoxItem for the given chat.</summary>
    void FocusChatListItem(Models.Chat chat)
    {
        if (DataContext is not MainViewModel vm) return;
        Dispatcher.UIThread.Post(() =>
        {
            // The index is read inside the posted action, after pending list changes; a chat no
            // longer in Items (idx < 0) is skipped.
            var idx = vm.Items.IndexOf(chat);
            if (idx < 0) return;
            (ChatList.ContainerFromIndex(idx) as InputElement)?.Focus();
        }, DispatcherPriority.Background);
    }

    void OnRenameLostFocus(object? sender, RoutedEventArgs e)
    {
        if (sender is not TextBox tb || tb.DataContext is not Models.Chat chat) return;
        if (DataContext is not MainViewModel vm) return;
        // Clicking away commits the rename just as Enter does.
        vm.CommitRenameAsync(chat);
    }

    void OnRequestRenameFocus(Models.Chat chat)
    {
        if (DataContext is not MainViewModel vm) return;
        Dispatcher.UIThread.Post(() =>
        {
            var idx = vm.Items.IndexOf(chat);
            if (idx < 0) return;
            // Scrolling first matters for a chat that is out of view, because ContainerFromIndex
            // can return null when no container exists yet, and then nothing would get focus.
            ChatList.ScrollIntoView(chat);
            var container = ChatList.ContainerFromIndex(idx);
            var tb = container?.FindDescendantOfType<TextBox>();
            if (tb != null)
            {
                tb.Focus();
                // The whole old name is selected, so typing replaces it.
                tb.SelectAll();
            }
        }, DispatcherPriority.Background);
    }

    async void OnRequestOpenSettings(SettingsViewModel vm)
    {
        var dialog = new SettingsWindow { DataContext = vm };
        // The main window is the dialog's owner, and the await completes only when settings
        // closes.
        await dialog.ShowDialog(this);
    }

    // --- Enter in the chat list moves focus to the message input ---

    void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        // Ловим tunnel-фазой: Enter в списке чатов переводит фокус на поле ввода.
        if (e.Key == Key.Enter)
        {
            var focused = FocusManager?.GetFocusedElement();
            // Focused TextBoxes are excluded so Enter inside a rename box still reaches
            // OnRenameKeyDown instead of jumping to the message input.
            if (this.FindControl<ListBox>("ChatList") is { } chatList &&
                focused is Control focusedControl &&
                !(focused is TextBox) &&
                IsChildOf(focusedControl, chatList))
            {
                if (this.FindControl<TextBox>("MessageTextBox") is { } msgBox)
                {
                    msgBox.Focus();
                    // The key is marked handled only when the message box exists.
                    e.Handled = true;
                }
            }
        }
    }

    private bool IsChildOf(Control element, Control parent)
    {
        Control? current = element;
        // Walks the logical Parent chain, so anything inside a ListBoxItem counts as inside
        // ChatList, and the element itself counts when it is the parent.
        while (current != null)
        {
            if (current == parent)
                return true;
            current = current.Parent as Control;
        }
        return false;
    }
}
