using Avalonia.Controls;
using Avalonia.Controls.Templates;
using MelvoBex.ViewModels;

namespace MelvoBex;

/// <summary>
/// Finds the view for a view model by name (…ViewModels.XViewModel → …Views.XView), so content
/// bound to a view model shows its view without a template per type.
/// </summary>
public sealed class ViewLocator : IDataTemplate
{
    public Control? Build(object? data)
    {
        if (data is null)
            return null;
        var name = data.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        var type = Type.GetType(name);
        return type is null
            ? new TextBlock { Text = "Ansicht nicht gefunden: " + name }
            : (Control)Activator.CreateInstance(type)!;
    }

    public bool Match(object? data) => data is ViewModelBase;
}
