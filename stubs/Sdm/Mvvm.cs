// Stands in for the SDM host platform (not available here): the MVVM base classes and commands the
// plug-in's view models derive from and create.
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using Prism.Dialogs;
using Prism.Events;
using SDM.Core.Abstractions;

namespace SDM.UI.Foundation.Mvvm;

public abstract class ObservableObject : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>Stores the value only when it differs from the field by more than the tolerance.</summary>
    protected bool SetProperty(ref double field, double value, double tolerance, [CallerMemberName] string? propertyName = null)
    {
        if (Math.Abs(field - value) <= tolerance)
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    /// <summary>Runs a group of property updates in one call.</summary>
    protected void BatchUpdate(Action update) => update();
}

/// <summary>A view model whose commands are guarded by the security service and audited.</summary>
public abstract class SecuredObservableObject : ObservableObject
{
    protected readonly ISecurityService? _securityService;
    protected readonly ISecurityAuditService? _audit;
    protected readonly IDialogService? _dialogService;

    protected SecuredObservableObject(
        ISecurityService? securityService,
        IEventAggregator? eventAggregator,
        ISecurityAuditService? auditService,
        IDialogService? dialogService)
    {
        _securityService = securityService;
        _audit = auditService;
        _dialogService = dialogService;
    }

    /// <summary>
    /// Asks the dialog service for the reason of a protected action; false when there is no dialog
    /// service, or when the prompt is cancelled or left empty.
    /// </summary>
    protected bool RequestJustification(string permission, string action, out string justification)
    {
        IDialogResult? result = null;
        _dialogService?.ShowDialog(
            "Justification",
            new DialogParameters { ["Permission"] = permission, ["Action"] = action },
            r => result = r);
        justification = result?.Parameters.GetValue<string>("Justification")?.Trim() ?? string.Empty;
        return result?.Result == ButtonResult.OK && justification.Length > 0;
    }

    /// <summary>Raises CanExecuteChanged on every command property of the view model.</summary>
    protected void RefreshAllCommands()
    {
        foreach (var property in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            if (!typeof(ICommand).IsAssignableFrom(property.PropertyType) || property.GetIndexParameters().Length > 0)
            {
                continue;
            }

            switch (property.GetValue(this))
            {
                case CommandBase command:
                    command.RaiseCanExecuteChanged();
                    break;
                case IRelayCommand relay:
                    relay.NotifyCanExecuteChanged();
                    break;
            }
        }
    }
}

public abstract class CommandBase : ICommand
{
    public event EventHandler? CanExecuteChanged;

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

    public abstract bool CanExecute(object? parameter);

    public abstract void Execute(object? parameter);
}

public sealed class RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null) : CommandBase
{
    public override bool CanExecute(object? parameter) => canExecute?.Invoke(parameter) ?? true;

    public override void Execute(object? parameter)
    {
        if (CanExecute(parameter))
        {
            execute(parameter);
        }
    }
}

/// <summary>Runs only when the security service, if any, grants the permission and can-execute holds.</summary>
public sealed class PermissionCommand(ISecurityService? security, string permission, Action execute, Func<bool>? canExecute = null)
    : CommandBase
{
    public override bool CanExecute(object? parameter)
        => (security?.HasPermission(permission) ?? true) && (canExecute?.Invoke() ?? true);

    public override void Execute(object? parameter)
    {
        if (CanExecute(parameter))
        {
            execute();
        }
    }
}

public sealed class AsyncPermissionCommand(ISecurityService? security, string permission, Func<Task> execute, Func<bool>? canExecute = null)
    : CommandBase
{
    public override bool CanExecute(object? parameter)
        => (security?.HasPermission(permission) ?? true) && (canExecute?.Invoke() ?? true);

    public override void Execute(object? parameter)
    {
        if (CanExecute(parameter))
        {
            AsyncUi.FireAndForget(execute, permission);
        }
    }
}

public sealed class AsyncPermissionCommand<T>(
    ISecurityService? security,
    string permission,
    Func<T, CancellationToken, Task> execute,
    Func<T, bool>? canExecute = null) : CommandBase
{
    public override bool CanExecute(object? parameter)
        => parameter is T value
           && (security?.HasPermission(permission) ?? true)
           && (canExecute?.Invoke(value) ?? true);

    public override void Execute(object? parameter)
    {
        if (parameter is T value && CanExecute(parameter))
        {
            AsyncUi.FireAndForget(() => execute(value, CancellationToken.None), permission);
        }
    }
}

/// <summary>Marks a method as the body of a permission command (read by the host's generator).</summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class PermissionCommandAttribute(string permission) : Attribute
{
    public string Permission { get; } = permission;

    public string? CanExecute { get; set; }

    public bool ConfirmBeforeExecute { get; set; }

    public string? ConfirmMessage { get; set; }

    public bool RequireJustification { get; set; }
}

public static class AsyncUi
{
    /// <summary>Starts the work without waiting for it; a failure is traced with the operation name.</summary>
    public static void FireAndForget(Func<Task> work, string operation)
    {
        _ = RunAsync();

        async Task RunAsync()
        {
            try
            {
                await work();
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"[{operation}] {ex}");
            }
        }
    }
}
