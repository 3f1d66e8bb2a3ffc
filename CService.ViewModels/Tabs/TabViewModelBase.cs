using Ralvenor.UI.Common.ViewModels;

namespace CService.ViewModels.Tabs;

/// <summary>
/// Base of the main window's tab view models. Change tracking comes from ViewModelExt: every
/// RaisePropertyChanged marks the tab changed until ResetChangeDetecton.
/// </summary>
public abstract class TabViewModelBase : ViewModelExt
{
    private bool _isSelected;

    public bool IsSelected
    {
        get => _isSelected;
        set => SetAndRaise(ref _isSelected, value);
    }
}
