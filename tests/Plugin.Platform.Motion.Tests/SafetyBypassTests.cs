/*
 * Drives SafetyBypassSettingsViewModel against a real CommandSafetyBypass, with stub dialogs, a
 * stub signed-in user and an in-memory audit log. Enabling asks through the dialog service for a
 * confirmation and a justification. When both are given, it turns the bypass on under the
 * signed-in user and writes one successful audit entry. Without a dialog service, with a cancelled
 * confirmation or with no justification, the bypass stays off and one cancelled entry is written.
 */
using Plugin.Platform.Motion.Wpf.ViewModels;
using Prism.Dialogs;
using Prism.Events;
using SDM.Core.Abstractions;
using SDM.Core.Security;
using SDM.Motion.Runtime.Simulation;

namespace Plugin.Platform.Motion.Tests;

public class SafetyBypassTests
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test starts with its own bypass and an
    /// empty audit list, which Assert.Single relies on.
    /// </summary>
    private readonly CommandSafetyBypass _bypass = new();
    private readonly Audit _audit = new();

    private SafetyBypassSettingsViewModel CreateViewModel(IDialogService? dialogs)
    {
        var events = new EventAggregator();
        // The same EventAggregator fills both event parameters, and the ! lets the null theory
        // case reach the constructor.
        return new SafetyBypassSettingsViewModel(_bypass, new TraceLogService(), events, events, new SignedIn("张工"), _audit, dialogs!);
    }

    [Fact]
    public void Confirmed_with_a_justification_the_bypass_is_on_under_the_signed_in_user()
    {
        var viewModel = CreateViewModel(new Dialogs(ButtonResult.OK, "调试夹具"));

        viewModel.EnableBypassCommand.Execute(null);

        Assert.True(_bypass.IsBypassed);
        Assert.Equal("张工", _bypass.OperatorName);
        Assert.Contains("张工", viewModel.OperatorText);
        var entry = Assert.Single(_audit.Entries);
        Assert.Equal((AuditResult.Success, "调试夹具", "张工"), (entry.Result, entry.Justification, entry.Username));
        // Once the bypass is on, only the disable command can execute.
        Assert.True(viewModel.DisableBypassCommand.CanExecute(null));
        Assert.False(viewModel.EnableBypassCommand.CanExecute(null));
    }

    /// <summary>
    /// The three cases are no dialog service, a cancelled confirmation, and a confirmed prompt
    /// whose justification is null, which the stub answers with Cancel.
    /// </summary>
    public static TheoryData<Dialogs?> UnconfirmedDialogs => new() { null, new Dialogs(ButtonResult.Cancel, "x"), new Dialogs(ButtonResult.OK, null) };

    [Theory]
    [MemberData(nameof(UnconfirmedDialogs))]
    public void Without_confirmation_or_justification_the_bypass_stays_off_and_is_audited_cancelled(Dialogs? dialogs)
    {
        var viewModel = CreateViewModel(dialogs);

        viewModel.EnableBypassCommand.Execute(null);

        Assert.False(_bypass.IsBypassed);
        Assert.Equal(AuditResult.Cancelled, Assert.Single(_audit.Entries).Result);
        Assert.False(viewModel.DisableBypassCommand.CanExecute(null));
    }

    [Fact]
    public void Disable_turns_the_bypass_off_and_the_state_text_returns_to_normal()
    {
        var viewModel = CreateViewModel(new Dialogs(ButtonResult.OK, "调试"));
        // The state text is captured before enabling, to show that disabling restores it exactly
        // and clears the operator text.
        var normal = viewModel.StateText;
        viewModel.EnableBypassCommand.Execute(null);
        Assert.NotEqual(normal, viewModel.StateText);

        viewModel.DisableBypassCommand.Execute(null);

        Assert.False(_bypass.IsBypassed);
        Assert.Equal(normal, viewModel.StateText);
        Assert.Equal(string.Empty, viewModel.OperatorText);
        Assert.True(viewModel.EnableBypassCommand.CanExecute(null));
    }

    /// <summary>Answers the confirmation with the given button and the justification prompt with the given text.</summary>
    public sealed class Dialogs(ButtonResult confirm, string? justification) : IDialogService
    {
        /// <summary>
        /// A justification prompt gets Cancel when no text was given, otherwise OK with the text
        /// under the Justification key; any other dialog gets the confirm button.
        /// </summary>
        public void ShowDialog(string name, DialogParameters parameters, Action<IDialogResult> callback)
            => callback(name == "Justification"
                ? new DialogResult(justification == null ? ButtonResult.Cancel : ButtonResult.OK,
                    new DialogParameters { ["Justification"] = justification })
                : new DialogResult(confirm));
    }

    private sealed class SignedIn(string username) : ISecurityService
    {
        public UserInfo? CurrentUser { get; } = new(username);

        /// <summary>
        /// Every permission is granted, so the commands are limited only by the bypass state and
        /// the dialog answers.
        /// </summary>
        public bool HasPermission(string permission) => true;
    }

    private sealed class Audit : ISecurityAuditService
    {
        public List<SecurityAuditEntry> Entries { get; } = new();

        public void Log(SecurityAuditEntry entry) => Entries.Add(entry);
    }
}
