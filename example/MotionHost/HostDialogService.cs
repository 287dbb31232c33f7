/*
 * Shows a named dialog: Confirm, Warning and Error are message boxes that differ only in buttons,
 * icon and default caption, and Justification is a modal window built in code that accepts only a
 * non-blank reason. ShowDialog runs Show through the application dispatcher and waits for it, so
 * the callback receives the result only after the user has closed the dialog. Parameters are read
 * with GetValue, so a missing or non-string Message or Title falls back to a default.
 */
using System.Windows;
using System.Windows.Controls;
using Prism.Dialogs;

namespace MotionHost;

/// <summary>
/// The example host's dialog service: message boxes for "Confirm", "Warning" and "Error", and a
/// small modal input window for "Justification". The dialog is shown on the UI thread and the
/// callback is invoked before <see cref="ShowDialog"/> returns.
/// </summary>
public sealed class HostDialogService : IDialogService
{
    /// <inheritdoc/>
    public void ShowDialog(string name, DialogParameters parameters, Action<IDialogResult> callback)
    {
        // Invoke runs inline on the UI thread and marshals from any other thread.
        var result = Application.Current.Dispatcher.Invoke(() => Show(name, parameters));
        // The callback runs on the thread that called ShowDialog. If Show throws, Invoke rethrows
        // the exception and the callback is never called.
        callback(result);
    }

    private static IDialogResult Show(string name, DialogParameters parameters)
    {
        // A missing Message shows an empty text in the message boxes.
        string message = parameters.GetValue<string>("Message") ?? string.Empty;
        // Title stays null here so that each case can apply its own default caption.
        string? title = parameters.GetValue<string>("Title");
        switch (name)
        {
            case "Confirm":
                // Only OK gives OK. Cancel, and closing the box, which an OKCancel box reports as
                // Cancel, both give Cancel.
                var answer = MessageBox.Show(message, title ?? "确认", MessageBoxButton.OKCancel, MessageBoxImage.Question);
                return new DialogResult(answer == MessageBoxResult.OK ? ButtonResult.OK : ButtonResult.Cancel);
            case "Warning":
                // Warning and Error have only an OK button, so their result is always OK.
                MessageBox.Show(message, title ?? "警告", MessageBoxButton.OK, MessageBoxImage.Warning);
                return new DialogResult(ButtonResult.OK);
            case "Error":
                MessageBox.Show(message, title ?? "错误", MessageBoxButton.OK, MessageBoxImage.Error);
                return new DialogResult(ButtonResult.OK);
            case "Justification":
                return AskJustification(parameters);
            default:
                // An unknown name throws out of Dispatcher.Invoke and out of ShowDialog.
                throw new NotSupportedException($"未知的对话框：{name}");
        }
    }

    /// <summary>Asks for the reason of a protected action; OK carries the text as "Justification".</summary>
    private static IDialogResult AskJustification(DialogParameters parameters)
    {
        // An explicit Message replaces the built prompt. A missing Action or Permission leaves an
        // empty gap in the text, because interpolating null writes nothing.
        string prompt = parameters.GetValue<string>("Message")
            ?? $"请输入执行“{parameters.GetValue<string>("Action")}”的操作理由（权限：{parameters.GetValue<string>("Permission")}）：";
        var input = new TextBox { MinWidth = 360, Margin = new Thickness(0, 8, 0, 12) };
        var ok = new Button { Content = "确定", IsDefault = true, IsEnabled = false, Width = 80, Margin = new Thickness(0, 0, 8, 0) };
        var cancel = new Button { Content = "取消", IsCancel = true, Width = 80 };
        // OK stays disabled until the text has a non-whitespace character, so a reason made only
        // of spaces cannot be confirmed.
        input.TextChanged += (_, _) => ok.IsEnabled = input.Text.Trim().Length > 0;

        // The owner is the app's active window, else MainWindow, and can be null.
        var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
            ?? Application.Current.MainWindow;
        // An owner is set only if it is loaded, because WPF throws when Owner is a window that has
        // never been shown.
        var window = new Window
        {
            Title = parameters.GetValue<string>("Title") ?? "操作理由",
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            Owner = owner is { IsLoaded: true } ? owner : null,
            Content = new StackPanel
            {
                Margin = new Thickness(12),
                Children =
                {
                    new TextBlock { Text = prompt, TextWrapping = TextWrapping.Wrap, MaxWidth = 360 },
                    input,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Children = { ok, cancel }
                    }
                }
            }
        };
        window.WindowStartupLocation = window.Owner is null
            ? WindowStartupLocation.CenterScreen
            : WindowStartupLocation.CenterOwner;
        // Setting DialogResult closes the modal window and makes ShowDialog return true. The
        // IsCancel button closes it with false, on a click or on Esc.
        ok.Click += (_, _) => window.DialogResult = true;
        // Focus is set on Loaded, because the TextBox cannot take focus before the window is
        // shown.
        window.Loaded += (_, _) => input.Focus();

        // A null or false result, from Cancel or from closing the window, gives Cancel. On OK the
        // text is returned untrimmed.
        return window.ShowDialog() == true
            ? new DialogResult(ButtonResult.OK, new DialogParameters { ["Justification"] = input.Text })
            : new DialogResult(ButtonResult.Cancel);
    }
}
