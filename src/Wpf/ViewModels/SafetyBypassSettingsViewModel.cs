/*
 * A view model that lets a permitted operator temporarily switch off command safety checks held by
 * an injected bypass object, and switch them back on. Enabling goes through a permission-gated
 * async command that asks for confirmation, then a justification, then sets the bypass under the
 * current username, logs a warning and shows a toast, recording every outcome as an audit entry.
 * Disabling is a plain relay command with no confirmation. The bypass object's Changed event
 * drives property notifications and command refresh, so the view follows changes from any source
 * until Dispose unsubscribes.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Prism.Dialogs;
using Prism.Events;
using SDM.Core.Abstractions;
using SDM.Core.Events;
using SDM.Core.Security;
using SDM.Motion.Abstractions;
using SDM.Plugin.SDK.Registration;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Mvvm;
using SDM.UI.Foundation.Dialogs;

namespace Plugin.Platform.Motion.Wpf.ViewModels
{
    /// <summary>
    /// 命令安全互锁临时旁路设置 ViewModel。
    /// </summary>
    [Singleton]
    public sealed class SafetyBypassSettingsViewModel : SecuredObservableObject, IDisposable
    {
        /// <summary>
        /// Re-entry flag for the enable command: 0 means idle and 1 means running. It is swapped
        /// atomically so a second click while the confirmation dialog is open returns at once.
        /// </summary>
        private int _isCommandBusy_EnableBypass;
        private AsyncPermissionCommand _enableBypassCommand;
        private readonly ICommandSafetyBypass _bypass;
        private readonly ILogService _logger;
        private readonly IEventAggregator _toast;
        private bool _disposed;

        public SafetyBypassSettingsViewModel(
            ICommandSafetyBypass bypass,
            ILogService logger,
            IEventAggregator eventAggregator,
            IEventAggregator toast = null,
            ISecurityService securityService = null,
            ISecurityAuditService auditService = null,
            Prism.Dialogs.IDialogService messageDialogService = null)
            : base(securityService, eventAggregator, auditService, messageDialogService)
        {
            _bypass = bypass ?? throw new ArgumentNullException(nameof(bypass));
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            // May be null; every toast publish uses a null-conditional call, so toasts are then
            // skipped.
            _toast = toast;
            // Can-execute reads the live bypass state and is re-queried through RefreshAllCommands
            // whenever the bypass changes.
            DisableBypassCommand = new RelayCommand(_ => DisableBypass(), _ => IsBypassActive);
            _bypass.Changed += OnBypassChanged;
        }

        /// <summary>
        /// Built on first read and cached. Execution needs the "Safety.Bypass" permission and
        /// always passes CancellationToken.None.
        /// </summary>
        public System.Windows.Input.ICommand EnableBypassCommand =>
            _enableBypassCommand ??= new AsyncPermissionCommand(
                _securityService,
                "Safety.Bypass",
                () => ExecuteCommand_EnableBypass(CancellationToken.None),
                () => CanEnableBypass());

        public System.Windows.Input.ICommand DisableBypassCommand { get; }

        public bool IsBypassActive => _bypass.IsBypassed;

        public string StateText => IsBypassActive
            ? Loc.T("Motion.SafetyBypass.StateActive", "⚠ 命令安全检查已临时旁路")
            : Loc.T("Motion.SafetyBypass.StateInactive", "命令安全检查正常生效");

        /// <summary>
        /// Empty while inactive. When active, a missing operator name or start time is shown as
        /// "-", and the time uses a fixed 24-hour year-month-day pattern.
        /// </summary>
        public string OperatorText => IsBypassActive
            ? string.Format(Loc.T("Motion.SafetyBypass.OperatorFormat", "由 {0} 于 {1} 启用"),
                _bypass.OperatorName ?? "-", _bypass.Since?.ToString("yyyy-MM-dd HH:mm:ss") ?? "-")
            : string.Empty;

        private async Task ExecuteCommand_EnableBypass(CancellationToken ct = default)
        {
            if (Interlocked.CompareExchange(ref _isCommandBusy_EnableBypass, 1, 0) != 0) return;

            // Starts as Success and is downgraded by the cancel and failure branches below, then
            // logged in the finally block whatever the outcome.
            var entry = new SecurityAuditEntry
            {
                Action = "Safety.Bypass",
                Username = _securityService?.CurrentUser?.Username ?? string.Empty,
                Result = AuditResult.Success
            };

            try
            {
                // Without a dialog service this is false, so the attempt is audited as cancelled
                // instead of going ahead unconfirmed.
                var confirmed = _dialogService != null
                    && (await _dialogService.ShowConfirmAsync(
                            "确定临时旁路命令前置安全检查吗？\n\n旁路期间，IO 输出与轴运动指令将跳过 DO 状态 / DA 范围 / 轴软限位 / 未绑定硬件等安全规则校验，仅保留急停锁存保护。\n\n该状态仅本次运行有效，程序重启后自动恢复。请仅在受控调试场景下使用。",
                            null).ConfigureAwait(true)).Result == ButtonResult.OK;
                if (!confirmed)
                {
                    entry.Result = AuditResult.Cancelled;
                    entry.Detail = "用户取消";
                    return;
                }

                // A false result means the operator dismissed the justification prompt.
                if (!RequestJustification("Safety.Bypass", "EnableBypass", out var justification))
                {
                    entry.Result = AuditResult.Cancelled;
                    entry.Detail = "用户取消理由输入";
                    return;
                }

                entry.Justification = justification;
                // If the bypass is already active this returns without changes, and the entry
                // still records Success.
                await EnableBypassAsync().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                entry.Result = AuditResult.Failed;
                entry.Detail = ex.Message;
                // Rethrows after recording the failure so the caller still sees the exception.
                throw;
            }
            finally
            {
                // Cleared before auditing so a failing audit call cannot leave the command stuck
                // busy.
                Interlocked.Exchange(ref _isCommandBusy_EnableBypass, 0);
                try
                {
                    // Audit errors are swallowed so they cannot mask the original exception or
                    // outcome.
                    _audit?.Log(entry);
                }
                catch
                {
                }
            }
        }

        [PermissionCommand("Safety.Bypass",
            CanExecute = nameof(CanEnableBypass),
            ConfirmBeforeExecute = true,
            ConfirmMessage = "确定临时旁路命令前置安全检查吗？\n\n旁路期间，IO 输出与轴运动指令将跳过 DO 状态 / DA 范围 / 轴软限位 / 未绑定硬件等安全规则校验，仅保留急停锁存保护。\n\n该状态仅本次运行有效，程序重启后自动恢复。请仅在受控调试场景下使用。",
            RequireJustification = true)]
        private Task EnableBypassAsync()
        {
            if (_bypass.IsBypassed) return Task.CompletedTask;
            // Falls back to localized "not logged in" text when no user is signed in.
            var operatorName = _securityService?.CurrentUser?.Username
                            ?? Loc.T("Motion.SafetyBypass.UnknownUser", "(未登录)");
            _bypass.Set(true, operatorName);
            _logger.Warn(
                $"[SafetyBypass] 命令前置安全检查已被临时旁路（操作员={operatorName}）。仅本次运行有效，重启自动恢复。");
            _toast?.PublishToast(Loc.T("Motion.SafetyBypass.EnabledToast", "⚠ 命令安全检查已临时旁路，重启后自动恢复。"), ToastLevel.Warning, 3000);
            return Task.CompletedTask;
        }

        private bool CanEnableBypass() => !IsBypassActive;

        private void DisableBypass()
        {
            // No-op when already inactive, so no log entry or toast is produced.
            if (!_bypass.IsBypassed) return;
            _bypass.Set(false);
            _logger.Info("[SafetyBypass] 命令前置安全检查旁路已关闭，安全检查恢复生效。");
            _toast?.PublishToast(Loc.T("Motion.SafetyBypass.DisabledToast", "命令安全检查已恢复生效。"), ToastLevel.Info, 3000);
        }

        private void OnBypassChanged()
        {
            // The three derived display properties all depend on the bypass state, so each one is
            // re-raised here.
            OnPropertyChanged(nameof(IsBypassActive));
            OnPropertyChanged(nameof(StateText));
            OnPropertyChanged(nameof(OperatorText));
            RefreshAllCommands();
        }

        public void Dispose()
        {
            // Repeated calls do nothing after the first, so the handler is removed only once.
            if (_disposed) return;
            _disposed = true;
            _bypass.Changed -= OnBypassChanged;
        }
    }
}
