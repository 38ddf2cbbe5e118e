/*
 * Common ObservableObject base that the view models derive from for change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace aichat.ViewModels;

public abstract class ViewModelBase : ObservableObject
{
}
