/* An editable drop-down list for Stonehenge forms: a free text value with suggested values. */
using QuateLin.Stonehenge.ViewModel;

namespace QuateLin.Stonehenge.Forms.ViewModels;

/// <summary>Editable drop-down list: a free text Value with suggested Values.</summary>
public class DropEdit : IDisposable
{
    public DropEdit() : this([]) { }

    public DropEdit(string[] values) => Values = values;

    public string Value { get; set; } = string.Empty;
    public string[] Values { get; private set; }

    public event Action<string>? OnChange;

    public void SetValues(IEnumerable<string> values) => Values = values.ToArray();

    /// <summary>Called by the page when the user picks or types a value.</summary>
    [ActionMethod]
    public void ValueChanged(string value)
    {
        Value = value;
        OnChange?.Invoke(value);
    }

    public void Dispose() => OnChange = null;
}
