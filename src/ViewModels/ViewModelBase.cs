using CommunityToolkit.Mvvm.ComponentModel;

namespace MelvoBex.ViewModels;

/// <summary>Common base so the ViewLocator can recognise every view model by one type.</summary>
public abstract class ViewModelBase : ObservableObject
{
}
