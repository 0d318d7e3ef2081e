/* Stand-in for the maker's Stonehenge web framework: only what the project calls. */
using System.Text.Json.Serialization;
using QuateLin.Stonehenge.Core;

namespace QuateLin.Stonehenge.ViewModel;

/// <summary>A page: its public properties are the state the host sends as JSON.</summary>
public class ActiveViewModel
{
    public ActiveViewModel(AppSession session) => Session = session;

    [JsonIgnore] public AppSession Session { get; }

    /// <summary>Route asked for by NavigateTo, taken by the host after an action.</summary>
    internal string? NavigationTarget { get; set; }

    public virtual void OnLoad() { }

    public virtual void OnDispose() { }

    public void NavigateTo(string route) => NavigationTarget = route;

    // No push channel in this host (see AppSession): clients read changes with their next GET.
    public void NotifyPropertyChanged(string name) { }

    public void NotifyAllPropertiesChanged() { }
}

/// <summary>A part of a page, held in a public property of the page.</summary>
public class StonehengeComponent
{
    [JsonIgnore] public AppSession Session { get; internal set; } = null!;

    [JsonIgnore] public bool SupportsEvents { get; set; }

    public virtual void OnLoad() { }

    // No push channel in this host (see AppSession).
    public void NotifyPropertyChanged(string name) { }
}

/// <summary>Marks a method the client may call as POST /ViewModel/{Vm}/{Action}.</summary>
[AttributeUsage(AttributeTargets.Method)]
public class ActionMethodAttribute : Attribute
{
}

public class SelectionValue
{
    public SelectionValue(int value, string text)
    {
        Value = value;
        Text = text;
    }

    public int Value { get; }
    public string Text { get; }
}
