using CommunityToolkit.Mvvm.ComponentModel;

namespace aichat.Models;

/// <summary>
/// A chat as listed in the sidebar. Name, IsEditing and EditName notify, so the rename box and the
/// list follow them.
/// </summary>
public partial class Chat : ObservableObject
{
    public int Id { get; set; }
    public DateTime DateCreate { get; set; }

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private bool _isEditing;

    [ObservableProperty]
    private string _editName = string.Empty;

    public string Subtitle => DateCreate.ToString("dd.MM.yyyy HH:mm");
}
