// Stands in for Prism (not available here): a dialog service shows a named dialog with its
// parameters and reports the result to a callback.
namespace Prism.Dialogs;

public enum ButtonResult
{
    None,
    OK,
    Cancel
}

public sealed class DialogParameters : Dictionary<string, object?>
{
    public T? GetValue<T>(string key) => TryGetValue(key, out var value) && value is T typed ? typed : default;
}

public interface IDialogResult
{
    ButtonResult Result { get; }

    DialogParameters Parameters { get; }
}

public sealed class DialogResult(ButtonResult result, DialogParameters? parameters = null) : IDialogResult
{
    public ButtonResult Result { get; } = result;

    public DialogParameters Parameters { get; } = parameters ?? new DialogParameters();
}

public interface IDialogService
{
    void ShowDialog(string name, DialogParameters parameters, Action<IDialogResult> callback);
}
