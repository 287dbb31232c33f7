/*
 * A view model that lets an operator drive one motion axis at a time (servo toggle, homing,
 * jogging, absolute and relative moves, stop, zeroing and clearing alarms), act on all axes at
 * once (servo toggle and emergency stop), and save edited axis parameters back to the card
 * configuration. Axis rows are built from the card configuration editor's cards. Each row's Index
 * selects the matching entry in the host's hardware axis list, and an optional axis scope filters
 * which rows are shown. Each permission command wraps a private method in a per-command
 * re-entrancy guard and an audit entry, while the shared IsCommandBusy flag keeps the longer
 * operations from overlapping and drives CanExecute. After Activate, a background loop reads
 * hardware state every 100 ms while the view is active and applies it on the UI dispatcher;
 * Dispose ends the loop, detaches card events and releases jog leases.
 */
using System.Collections.ObjectModel;
using SDM.Equipment.Abstractions;
using SDM.Motion.Abstractions;
using SDM.Motion.Models;
using SDM.Plugin.SDK.Registration;
using System.Windows.Input;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using Plugin.Platform.Motion.Services;
using SDM.Core.Abstractions;
using SDM.Core.Events;
using SDM.Core.Security;
using SDM.Motion.Enums;
using SDM.Motion.Runtime.Services;
using SDM.UI.Foundation.Dialogs;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Mvvm;

namespace Plugin.Platform.Motion.Wpf.ViewModels
{
    /// <summary>
    /// 单轴控制视图模型。
    /// </summary>
    [Transient]
    public class AxisCtrlViewModel : SecuredObservableObject, Prism.Navigation.Regions.IRegionMemberLifetime, IDisposable
    {
        /// <summary>
        /// Used as a 0.0001 mm threshold in two places: it is passed along when CurrentPositionMm
        /// is set, and during zeroing a relative distance whose magnitude is below it is snapped to
        /// exactly 0.
        /// </summary>
        private const double PositionTolerance = 0.0001;
        /// <summary>
        /// Pause in milliseconds between passes of RefreshLoopAsync, so an active view reads
        /// hardware state about ten times a second, plus the time each pass itself takes.
        /// </summary>
        private const int RefreshIntervalMs = 100;

        private readonly MotionWorkbenchHost _host;
        /// <summary>
        /// Cancelled and disposed only in Dispose; its token is the only way RefreshLoopAsync ends,
        /// since Deactivate just clears _isActive.
        /// </summary>
        private readonly CancellationTokenSource _refreshCts = new();
        /// <summary>
        /// Held by LoadAxes while it detaches, clears and rebuilds the Axes rows.
        /// </summary>
        private readonly object _axesSync = new();

        private readonly IMotionAxisCoordinator _axisCoordinator;
        private readonly Lazy<IEquipmentSystem> _equipmentService;
        private readonly IMotionTrajectoryPreview _trajectoryPreviewService;
        private readonly CardCfgEditorViewModel _cardCfgEditorViewModel;
        private readonly Dispatcher _dispatcher;
        /// <summary>
        /// Null means no scope, and every row is shown; after SetAxisScope it holds the allowed
        /// hardware axis keys, compared without regard to case.
        /// </summary>
        private HashSet<string>? _axisScope;
        private AxisItemViewModel? _selectedAxis;
        /// <summary>
        /// Shown when nothing is selected; SelectedAxis resets the name to this when it is set to
        /// null.
        /// </summary>
        private string _selectedAxisName = "-";
        private double _currentPositionMm;
        private bool _isAxisEnabled;
        private bool _isAxisHomed;
        private bool _isAxisMoving;
        /// <summary>
        /// The constructor overwrites this with the host localization text for the same key, so
        /// this first value only stands until the constructor body runs.
        /// </summary>
        private string _statusText = Loc.T("Motion.Ready", "准备就绪");
        /// <summary>
        /// Last text built from the selected axis' hardware status. ApplyHardwareStates compares
        /// against it so that a message written by a command is not overwritten on every refresh
        /// pass.
        /// </summary>
        private string? _hardwareStatusText;
        /// <summary>
        /// Move speeds start at 10 mm/s; LoadAxes substitutes the first displayed row's maximum
        /// velocity only for a speed that is 0 or below.
        /// </summary>
        private double _jogSpeedMmPerSec = 10.0;
        private double _absoluteMoveSpeedMmPerSec = 10.0;
        private double _relativeMoveSpeedMmPerSec = 10.0;
        private double _absolutePositionMm;
        private double _relativeDistanceMm;
        private bool _allAxesEnabled;
        /// <summary>
        /// Set by Activate and cleared by Deactivate; it gates both the loop's work and the refresh
        /// queued on a selection change.
        /// </summary>
        private bool _isActive;
        private bool _disposed;
        /// <summary>
        /// Lets LoadAxisParams load the rows once and lets the card event handlers skip rebuilding
        /// before the first load.
        /// </summary>
        private bool _axesLoaded;
        /// <summary>
        /// Makes Activate start the refresh loop only on its first call.
        /// </summary>
        private bool _refreshLoopStarted;
        /// <summary>
        /// Shared busy flag set by the longer single-axis and all-axis commands. Unlike the
        /// per-command guards below, it makes the other commands that check it return early and,
        /// through the Can* predicates, disables their buttons.
        /// </summary>
        private bool _isCommandBusy;

        // ═════ per-method re-entrancy guards ═════
        // 每个异步命令使用独立 guard，不同按钮可并发点击，
        // 但同一按钮在前一次完成前不会重复触发。
        private int _isCommandBusy_Save;
        /// <summary>
        /// Save runs synchronously, so it uses PermissionCommand rather than the async variant; the
        /// command object is created on the first read of SaveCommand and reused after that.
        /// </summary>
        private PermissionCommand? _saveCommand;
        [PermissionCommand("Motion.Config", CanExecute = nameof(CanSave))]
        private void Save() => SaveAxisParams();
        public System.Windows.Input.ICommand SaveCommand => _saveCommand ??= new PermissionCommand(_securityService, "Motion.Config", ExecuteCommand_Save, () => CanSave());
        private void ExecuteCommand_Save()
        {
            // CompareExchange sets the guard to 1 only if it was 0 and returns the earlier value.
            // A nonzero result means an earlier Save is still inside this method, so the call
            // returns without saving and without writing an audit entry.
            if (Interlocked.CompareExchange(ref _isCommandBusy_Save, 1, 0) != 0) return;
            // The entry starts as Success with the current user's name, or an empty name when
            // there is no security service or user. It changes to Failure only if an exception
            // escapes Save.
            var entry = new SecurityAuditEntry { Action = "Motion.Config", Username = _securityService?.CurrentUser?.Username ?? string.Empty, Result = AuditResult.Success };
            try { Save(); }
            catch (Exception ex) { entry.Result = AuditResult.Failure; entry.Detail = ex.Message; throw; }
            finally
            {
                // The guard is reset before auditing, so a later click is accepted even if writing
                // the audit entry throws.
                Interlocked.Exchange(ref _isCommandBusy_Save, 0);
                try { _audit?.Log(entry); } catch { /* 审计写入失败不影响主流程 */ }
            }
        }

        private int _isCommandBusy_ToggleServo;
        private AsyncPermissionCommand? _toggleServoCommand;
        [PermissionCommand("Motion.Enable", CanExecute = nameof(CanOperateAxis))]
        private async Task ToggleServoAsync(CancellationToken ct)
        {
            // Checked again here because another command may have set the shared flag after
            // CanExecute was evaluated; the per-command guard in ExecuteCommand_ToggleServo covers
            // only this command.
            if (SelectedAxis == null || IsCommandBusy) return;
            IsCommandBusy = true;
            try
            {
                // The selection is copied once so status text and logs name the axis that was
                // acted on, even if SelectedAxis changes during the await.
                var axis = SelectedAxis;
                // Throws InvalidOperationException when the row has no hardware axis; the catch
                // below turns that into status text.
                var axisHandle = GetAxisHandle(axis);
                // The direction of the toggle follows the hardware handle's IsEnabled at this
                // moment, not the IsAxisEnabled property, which is only as fresh as the last
                // refresh pass.
                if (axisHandle.IsEnabled)
                {
                    await axisHandle.DisableAsync(ct);
                    StatusText = FormatText("Motion.AxisControl.AxisReleasedFormat", "轴 {0} 已放松", axis.Name);
                    _host.Logger.Info($"轴 {axis.Name} 放松");
                }
                else
                {
                    await axisHandle.EnableAsync(ct);
                    StatusText = FormatText("Motion.AxisControl.AxisEnabledFormat", "轴 {0} 已激磁", axis.Name);
                    _host.Logger.Info($"轴 {axis.Name} 激磁");
                }
                // Requests an immediate hardware read so the servo button text follows the new
                // state without waiting for the next loop pass.
                QueueRefreshSelectedAxisStatus();
            }
            catch (Exception ex)
            {
                // Errors end here as status text and a log entry; nothing is rethrown to
                // ExecuteCommand_ToggleServo.
                StatusText = FormatText("Motion.AxisControl.AxisServoFailedFormat", "轴伺服操作失败: {0}", ex.Message);
                _host.Logger.Error($"轴伺服操作失败: {ex.Message}", ex);
            }
            finally
            {
                IsCommandBusy = false;
            }
        }
        public System.Windows.Input.ICommand ToggleServoCommand => _toggleServoCommand ??= new AsyncPermissionCommand(_securityService, "Motion.Enable", () => ExecuteCommand_ToggleServo(CancellationToken.None), () => CanOperateAxis());
        /// <summary>
        /// The command passes CancellationToken.None, so the token handed to the hardware calls
        /// never cancels; ConfigureAwait(true) resumes on the captured context before the guard is
        /// reset and the audit is written.
        /// </summary>
        private async System.Threading.Tasks.Task ExecuteCommand_ToggleServo(CancellationToken ct = default)
        {
            if (Interlocked.CompareExchange(ref _isCommandBusy_ToggleServo, 1, 0) != 0) return;
            var entry = new SecurityAuditEntry { Action = "Motion.Enable", Username = _securityService?.CurrentUser?.Username ?? string.Empty, Result = AuditResult.Success };
            try
            {
                await ToggleServoAsync(ct).ConfigureAwait(true);
            }
            catch (Exception ex) { entry.Result = AuditResult.Failure; entry.Detail = ex.Message; throw; }
            finally
            {
                Interlocked.Exchange(ref _isCommandBusy_ToggleServo, 0);
                try { _audit?.Log(entry); } catch { }
            }
        }

        /// <summary>
        /// Guard and lazily created command for the all-axis servo toggle, built the same way as
        /// the single-axis one.
        /// </summary>
        private int _isCommandBusy_ToggleAllServo;
        private AsyncPermissionCommand? _toggleAllServoCommand;
        [PermissionCommand("Motion.Enable", CanExecute = nameof(CanOperateAllAxes))]
        private async Task ToggleAllServoAsync(CancellationToken ct)
        {
            // Returns when there are no rows; the all-axis calls go through the coordinator rather
            // than the per-row hardware handles.
            if (Axes.Count == 0 || IsCommandBusy) return;
            IsCommandBusy = true;
            try
            {
                // AllAxesEnabled comes from the last ApplyHardwareStates pass and is true only
                // when every row had an enabled hardware axis. For example, three enabled rows and
                // one disabled row lead to the enable branch.
                if (AllAxesEnabled)
                {
                    await _axisCoordinator.DisableAllAsync(ct);
                    StatusText = GetText("Motion.AxisControl.AllAxesReleased", "全部轴已放松");
                    _host.Logger.Info("全部轴放松");
                }
                else
                {
                    await _axisCoordinator.EnableAllAsync(ct);
                    StatusText = GetText("Motion.AxisControl.AllAxesEnabled", "全部轴已激磁");
                    _host.Logger.Info("全部轴激磁");
                }
                QueueRefreshSelectedAxisStatus();
            }
            catch (Exception ex)
            {
                StatusText = FormatText("Motion.AxisControl.AllServoFailedFormat", "全部轴伺服操作失败: {0}", ex.Message);
                _host.Logger.Error($"全部轴伺服操作失败: {ex.Message}", ex);
            }
            finally
            {
                IsCommandBusy = false;
            }
        }
        public System.Windows.Input.ICommand ToggleAllServoCommand => _toggleAllServoCommand ??= new AsyncPermissionCommand(_securityService, "Motion.Enable", () => ExecuteCommand_ToggleAllServo(CancellationToken.None), () => CanOperateAllAxes());
        private async System.Threading.Tasks.Task ExecuteCommand_ToggleAllServo(CancellationToken ct = default)
        {
            if (Interlocked.CompareExchange(ref _isCommandBusy_ToggleAllServo, 1, 0) != 0) return;
            var entry = new SecurityAuditEntry { Action = "Motion.Enable", Username = _securityService?.CurrentUser?.Username ?? string.Empty, Result = AuditResult.Success };
            try
            {
                await ToggleAllServoAsync(ct).ConfigureAwait(true);
            }
            catch (Exception ex) { entry.Result = AuditResult.Failure; entry.Detail = ex.Message; throw; }
            finally
            {
                Interlocked.Exchange(ref _isCommandBusy_ToggleAllServo, 0);
                try { _audit?.Log(entry); } catch { }
            }
        }

        private int _isCommandBusy_Home;
        private AsyncPermissionCommand? _homeCommand;
        [PermissionCommand("Motion.Home", CanExecute = nameof(CanOperateAxis))]
        private async Task HomeAsync(CancellationToken ct)
        {
            // The busy check comes before the confirmation dialog, and IsCommandBusy is set only
            // after confirmation, so other commands stay available while the dialog is open.
            if (SelectedAxis == null || IsCommandBusy) return;
            var axis = SelectedAxis;
            // Without a dialog service, homing starts with no confirmation; with one, any result
            // other than OK cancels.
            if (_host.MessageDialog != null)
            {
                var confirm = await _host.MessageDialog.ShowConfirmAsync(FormatText("Motion.AxisControl.ConfirmHome", "确认对轴 {0} 执行回零操作？", axis.Name), GetText("Motion.AxisControl.ConfirmHomeTitle", "回零确认"));
                if (confirm.Result != Prism.Dialogs.ButtonResult.OK)
                {
                    return;
                }
            }
            // The hardware axis and the lease are looked up inside the try block, so a row
            // without a hardware axis is shown as status, and a refused lease returns through
            // the finally block, which clears the busy flag again.
            IDisposable? lease = null;
            IsCommandBusy = true;
            try
            {
                var axisHandle = GetAxisHandle(axis);
                lease = TryAcquireAxisLease(axisHandle, "回零");
                // With a lease manager present, a null lease means the request was refused, and
                // TryAcquireAxisLease has already set the status; with no manager, null is
                // expected and homing proceeds without a lease.
                if (_leaseManager != null && lease == null) return; // 被其他服务独占
                StatusText = FormatText("Motion.AxisControl.AxisHomeStartedFormat", "轴 {0} 开始回零", axis.Name);
                _host.Logger.Info($"轴 {axis.Name} 开始回零");

                // Homing settings are read from the row view model, so edits made in the parameter
                // rows are used even before they are saved; deceleration comes from the row's
                // general DecelerationMmPerSec2 rather than a home-specific field.
                bool success = await axisHandle.HomeAsync(new MotionAxisHomeOptions
                {
                    Mode = axis.HomeMode,
                    Direction = axis.HomeDirection,
                    VelocityMmPerSec = axis.HomeVelocityMmPerSec,
                    AccelerationMmPerSec2 = axis.HomeAccelerationMmPerSec2,
                    DecelerationMmPerSec2 = axis.DecelerationMmPerSec2,
                    OffsetMm = axis.HomeOffsetMm
                }, ct);

                // Queued before the result branch so the hardware state is read again whether
                // homing reported success or failure; a thrown exception skips it.
                QueueRefreshSelectedAxisStatus();

                if (success)
                {
                    StatusText = FormatText("Motion.AxisControl.AxisHomeCompletedFormat", "轴 {0} 回零完成", axis.Name);
                    _host.Logger.Info($"轴 {axis.Name} 回零完成");
                }
                else
                {
                    StatusText = FormatText("Motion.AxisControl.AxisHomeFailedFormat", "轴 {0} 回零失败", axis.Name);
                    _host.Logger.Warn($"轴 {axis.Name} 回零失败");
                }
            }
            catch (Exception ex)
            {
                StatusText = FormatText("Motion.AxisControl.AxisHomeExceptionFormat", "轴 {0} 回零异常: {1}", axis.Name, ex.Message);
                _host.Logger.Error($"轴 {axis.Name} 回零异常: {ex.Message}", ex);
            }
            finally
            {
                IsCommandBusy = false;
                // Disposed after the busy flag is cleared; when the lease was refused or never
                // requested, this does nothing.
                lease?.Dispose();
            }
        }
        public System.Windows.Input.ICommand HomeCommand => _homeCommand ??= new AsyncPermissionCommand(_securityService, "Motion.Home", () => ExecuteCommand_Home(CancellationToken.None), () => CanOperateAxis());
        private async System.Threading.Tasks.Task ExecuteCommand_Home(CancellationToken ct = default)
        {
            if (Interlocked.CompareExchange(ref _isCommandBusy_Home, 1, 0) != 0) return;
            var entry = new SecurityAuditEntry { Action = "Motion.Home", Username = _securityService?.CurrentUser?.Username ?? string.Empty, Result = AuditResult.Success };
            try
            {
                await HomeAsync(ct).ConfigureAwait(true);
            }
            catch (Exception ex) { entry.Result = AuditResult.Failure; entry.Detail = ex.Message; throw; }
            finally
            {
                Interlocked.Exchange(ref _isCommandBusy_Home, 0);
                try { _audit?.Log(entry); } catch { }
            }
        }

        /// <summary>
        /// The Can* predicates feed the commands' CanExecute. Jog and move commands also need a
        /// speed above 0. CanStop and CanEmergencyStop leave out the busy check, so stop and
        /// emergency stop stay available while another command holds IsCommandBusy, whereas
        /// CanStopJog keeps it.
        /// </summary>
        private bool CanJog() => SelectedAxis != null && JogSpeedMmPerSec > 0 && !IsCommandBusy;
        private bool CanOperateAxis() => SelectedAxis != null && !IsCommandBusy;
        /// <summary>
        /// Needs at least one row but no selection.
        /// </summary>
        private bool CanOperateAllAxes() => Axes.Count > 0 && !IsCommandBusy;
        private bool CanAbsoluteMove() => SelectedAxis != null && AbsoluteMoveSpeedMmPerSec > 0 && !IsCommandBusy;
        private bool CanRelativeMove() => SelectedAxis != null && RelativeMoveSpeedMmPerSec > 0 && !IsCommandBusy;
        /// <summary>
        /// Depends only on rows existing; SaveAxisParams decides which card's rows are saved.
        /// </summary>
        private bool CanSave() => Axes.Count > 0 && !IsCommandBusy;
        private bool CanStop() => SelectedAxis != null;
        private bool CanStopJog() => SelectedAxis != null && !IsCommandBusy;
        private bool CanEmergencyStop() => Axes.Count > 0;

        // ═════ 手动操作 IMotionResourceLease 独占 ═════
        // 与 MotionRuntimeEngine 共享同一 IMotionResourceLease 实例：
        // 工艺执行中手动操作被拒绝；手动操作中工艺调度等待
        private readonly IResourceLeaseManager? _leaseManager;
        private readonly Dictionary<IMotionAxis, IDisposable> _activeJogLeases = new();  // 点动期间按轴持有 lease，StopAsync / JogStopAsync 中释放

        private int _isCommandBusy_JogPositive;
        private AsyncPermissionCommand? _jogPositiveCommand;
        [PermissionCommand("Motion.Jog", CanExecute = nameof(CanJog))]
        private Task JogPositiveAsync(CancellationToken ct) => StartJogAsync(positive: true, ct);
        public System.Windows.Input.ICommand JogPositiveCommand => _jogPositiveCommand ??= new AsyncPermissionCommand(_securityService, "Motion.Jog", () => ExecuteCommand_JogPositive(CancellationToken.None), () => CanJog());
        private async System.Threading.Tasks.Task ExecuteCommand_JogPositive(CancellationToken ct = default)
        {
            // A second press while this jog start is still awaiting returns at once; it neither
            // stops nor restarts the jog.
            if (Interlocked.CompareExchange(ref _isCommandBusy_JogPositive, 1, 0) != 0) return;
            var entry = new SecurityAuditEntry { Action = "Motion.Jog", Username = _securityService?.CurrentUser?.Username ?? string.Empty, Result = AuditResult.Success };
            try
            {
                await JogPositiveAsync(ct).ConfigureAwait(true);
            }
            catch (Exception ex) { entry.Result = AuditResult.Failure; entry.Detail = ex.Message; throw; }
            finally
            {
                Interlocked.Exchange(ref _isCommandBusy_JogPositive, 0);
                try { _audit?.Log(entry); } catch { }
            }
        }

        private int _isCommandBusy_JogNegative;
        private AsyncPermissionCommand? _jogNegativeCommand;
        [PermissionCommand("Motion.Jog", CanExecute = nameof(CanJog))]
        private Task JogNegativeAsync(CancellationToken ct) => StartJogAsync(positive: false, ct);
        public System.Windows.Input.ICommand JogNegativeCommand => _jogNegativeCommand ??= new AsyncPermissionCommand(_securityService, "Motion.Jog", () => ExecuteCommand_JogNegative(CancellationToken.None), () => CanJog());
        private async System.Threading.Tasks.Task ExecuteCommand_JogNegative(CancellationToken ct = default)
        {
            if (Interlocked.CompareExchange(ref _isCommandBusy_JogNegative, 1, 0) != 0) return;
            var entry = new SecurityAuditEntry { Action = "Motion.Jog", Username = _securityService?.CurrentUser?.Username ?? string.Empty, Result = AuditResult.Success };
            try
            {
                await JogNegativeAsync(ct).ConfigureAwait(true);
            }
            catch (Exception ex) { entry.Result = AuditResult.Failure; entry.Detail = ex.Message; throw; }
            finally
            {
                Interlocked.Exchange(ref _isCommandBusy_JogNegative, 0);
                try { _audit?.Log(entry); } catch { }
            }
        }

        /// <summary>
        /// 尝试申请 IMotionResourceLease（ManualUI 持有者）。返回 null 表示被占用。
        /// </summary>
        private IDisposable? TryAcquireAxisLease(IMotionAxis axis, string operation)
        {
            if (_leaseManager == null) return null; // 未注入 leaseManager（旧构造路径），无约束
            // Requests the lease under the owner name ManualUI. On refusal the owner reported by
            // the manager goes into the status text and the log, and callers treat the null result
            // as a reason not to move.
            if (!_leaseManager.TryAcquire(axis, "ManualUI", out var lease, out var exclusiveOwner))
            {
                StatusText = $"轴已被 [{exclusiveOwner}] 独占，无法执行 {operation}";
                _host.Logger.Warn($"轴 {axis.Key} 已被 [{exclusiveOwner}] 独占，手动操作 [{operation}] 被拒绝");
                return null;
            }
            return lease;
        }

        /// <summary>
        /// Starts a continuous jog. The lease is deliberately kept after this method returns, in
        /// _activeJogLeases under its axis, and is released by StopAsync or JogStopAsync on that
        /// axis, when the jog fails to start, or in Dispose. Jogging does not set IsCommandBusy, so
        /// Home and the move commands stay enabled while the axis jogs. Their lease request is
        /// refused if the manager treats the ManualUI owner as exclusive.
        /// </summary>
        private async Task StartJogAsync(bool positive, CancellationToken ct)
        {
            // Jogging does not set IsCommandBusy, but it refuses to start while another command
            // has set it.
            if (SelectedAxis == null || IsCommandBusy) return;
            var axis = SelectedAxis;
            IMotionAxis? axisHandle = null;
            try
            {
                // Inside the try so a row without a hardware axis ends as status text rather than
                // an exception passed to the command.
                axisHandle = GetAxisHandle(axis);
                // 释放该轴上一个 jog lease（如果残留）
                ReleaseJogLease(axisHandle);
                var lease = TryAcquireAxisLease(axisHandle, "点动");
                if (_leaseManager != null && lease == null) return; // 被运行时占用
                // Stored before the jog starts so the failure paths below and the stop commands
                // can find and release it by axis handle; with no lease manager nothing is stored.
                if (lease != null) _activeJogLeases[axisHandle] = lease;
                // Combines the jog speed and direction into one signed velocity for
                // StartDirectAsync; the log line below prints the speed as an absolute value.
                double signedVelocity = AxisJogController.SignedVelocityMmPerSec(JogSpeedMmPerSec, positive);
                var result = await AxisJogController.StartDirectAsync(axisHandle, signedVelocity, ct);

                // A start that reports failure releases the lease at once, because no stop command
                // is expected to follow.
                if (!result.Success)
                {
                    ReleaseJogLease(axisHandle);
                    StatusText = FormatText("Motion.AxisControl.AxisJogFailedFormat", "轴 {0} 点动启动失败", axis.Name);
                    _host.Logger.Warn($"轴 {axis.Name} 点动启动失败");
                    return;
                }

                QueueRefreshSelectedAxisStatus();
                StatusText = positive ? FormatText("Motion.AxisControl.AxisJogPositiveStartedFormat", "轴 {0} 正转中", axis.Name)
                    : FormatText("Motion.AxisControl.AxisJogNegativeStartedFormat", "轴 {0} 反转中", axis.Name);
                _host.Logger.Info($"轴 {axis.Name} {(positive ? "正转" : "反转")}点动启动，速度 {Math.Abs(JogSpeedMmPerSec)}mm/s");
            }
            catch (Exception ex)
            {
                // axisHandle is null only when GetAxisHandle threw, and in that case no lease was
                // taken.
                if (axisHandle != null) ReleaseJogLease(axisHandle);
                StatusText = FormatText("Motion.AxisControl.AxisJogExceptionFormat", "轴 {0} 点动异常: {1}", axis.Name, ex.Message);
                _host.Logger.Error($"轴 {axis.Name} 点动异常: {ex.Message}", ex);
            }
        }

        private void ReleaseJogLease(IMotionAxis axisHandle)
        {
            // Remove with an out parameter takes the lease out and returns it in one step, so this
            // path disposes a given lease at most once; an axis with no stored lease is ignored.
            if (_activeJogLeases.Remove(axisHandle, out var lease)) lease.Dispose();
        }

        private int _isCommandBusy_Stop;
        private AsyncPermissionCommand? _stopCommand;
        [PermissionCommand("Motion.Move", CanExecute = nameof(CanStop))]
        private async Task StopAsync(CancellationToken ct)
        {
            // Stop checks neither IsCommandBusy nor a lease, so it can be issued while a move or
            // homing is running on the same axis.
            if (SelectedAxis == null) return;
            var axis = SelectedAxis;
            IMotionAxis? axisHandle = null;
            try
            {
                axisHandle = GetAxisHandle(axis);
                // A direct stop on the hardware handle; JogStopAsync goes through
                // AxisJogController instead.
                await axisHandle.StopAsync(ct);
                QueueRefreshSelectedAxisStatus();
                StatusText = FormatText("Motion.AxisControl.AxisStoppedFormat", "轴 {0} 已停止", axis.Name);
                _host.Logger.Info($"轴 {axis.Name} 停止");
            }
            catch (Exception ex)
            {
                StatusText = FormatText("Motion.AxisControl.AxisStopFailedFormat", "轴 {0} 停止失败: {1}", axis.Name, ex.Message);
                _host.Logger.Error($"轴 {axis.Name} 停止失败: {ex.Message}", ex);
            }
            finally
            {
                // Any jog lease held for the axis is released whether or not the stop succeeded.
                if (axisHandle != null) ReleaseJogLease(axisHandle);
            }
        }
        public System.Windows.Input.ICommand StopCommand => _stopCommand ??= new AsyncPermissionCommand(_securityService, "Motion.Move", () => ExecuteCommand_Stop(CancellationToken.None), () => CanStop());
        private async System.Threading.Tasks.Task ExecuteCommand_Stop(CancellationToken ct = default)
        {
            if (Interlocked.CompareExchange(ref _isCommandBusy_Stop, 1, 0) != 0) return;
            var entry = new SecurityAuditEntry { Action = "Motion.Move", Username = _securityService?.CurrentUser?.Username ?? string.Empty, Result = AuditResult.Success };
            try
            {
                await StopAsync(ct).ConfigureAwait(true);
            }
            catch (Exception ex) { entry.Result = AuditResult.Failure; entry.Detail = ex.Message; throw; }
            finally
            {
                Interlocked.Exchange(ref _isCommandBusy_Stop, 0);
                try { _audit?.Log(entry); } catch { }
            }
        }

        private int _isCommandBusy_JogStop;
        private AsyncPermissionCommand? _jogStopCommand;
        [PermissionCommand("Motion.Jog", CanExecute = nameof(CanStopJog))]
        private async Task JogStopAsync(CancellationToken ct)
        {
            // This method does not check IsCommandBusy, though its CanExecute predicate CanStopJog
            // does.
            if (SelectedAxis == null) return;
            var axis = SelectedAxis;
            IMotionAxis? axisHandle = null;
            try
            {
                axisHandle = GetAxisHandle(axis);
                // Stops through the same controller that started the jog.
                await AxisJogController.StopDirectAsync(axisHandle, ct);
                QueueRefreshSelectedAxisStatus();
                StatusText = FormatText("Motion.AxisControl.AxisStoppedFormat", "轴 {0} 已停止", axis.Name);
                _host.Logger.Info($"轴 {axis.Name} 点动停止");
            }
            catch (Exception ex)
            {
                StatusText = FormatText("Motion.AxisControl.AxisStopFailedFormat", "轴 {0} 停止失败: {1}", axis.Name, ex.Message);
                _host.Logger.Error($"轴 {axis.Name} 点动停止失败: {ex.Message}", ex);
            }
            finally
            {
                if (axisHandle != null) ReleaseJogLease(axisHandle);
            }
        }
        public System.Windows.Input.ICommand JogStopCommand => _jogStopCommand ??= new AsyncPermissionCommand(_securityService, "Motion.Jog", () => ExecuteCommand_JogStop(CancellationToken.None), () => CanStopJog());
        private async System.Threading.Tasks.Task ExecuteCommand_JogStop(CancellationToken ct = default)
        {
            if (Interlocked.CompareExchange(ref _isCommandBusy_JogStop, 1, 0) != 0) return;
            var entry = new SecurityAuditEntry { Action = "Motion.Jog", Username = _securityService?.CurrentUser?.Username ?? string.Empty, Result = AuditResult.Success };
            try
            {
                await JogStopAsync(ct).ConfigureAwait(true);
            }
            catch (Exception ex) { entry.Result = AuditResult.Failure; entry.Detail = ex.Message; throw; }
            finally
            {
                Interlocked.Exchange(ref _isCommandBusy_JogStop, 0);
                try { _audit?.Log(entry); } catch { }
            }
        }

        private int _isCommandBusy_EmergencyStop;
        private AsyncPermissionCommand? _emergencyStopCommand;
        [PermissionCommand("Motion.EStop", CanExecute = nameof(CanEmergencyStop))]
        private Task EmergencyStopAsync(CancellationToken ct)
        {
            // Runs synchronously and returns a completed Task; the emergency stop is reported to
            // the equipment system with a null argument rather than sent to any axis handle here.
            try
            {
                // Reading Value creates the lazily supplied equipment system on first use, so a
                // failure to create it also surfaces here and is caught below.
                _equipmentService.Value.ReportEmergencyStop(null);
                QueueRefreshSelectedAxisStatus();
                StatusText = GetText("Motion.AxisControl.AllAxesEmergencyStopped", "全部轴急停已执行");
                _host.Logger.Warn("全部轴急停");
            }
            catch (Exception ex)
            {
                StatusText = FormatText("Motion.AxisControl.EmergencyStopFailedFormat", "急停执行失败: {0}", ex.Message);
                _host.Logger.Error($"急停执行失败: {ex.Message}", ex);
            }

            return Task.CompletedTask;
        }
        public System.Windows.Input.ICommand EmergencyStopCommand => _emergencyStopCommand ??= new AsyncPermissionCommand(_securityService, "Motion.EStop", () => ExecuteCommand_EmergencyStop(CancellationToken.None), () => CanEmergencyStop());
        private async System.Threading.Tasks.Task ExecuteCommand_EmergencyStop(CancellationToken ct = default)
        {
            if (Interlocked.CompareExchange(ref _isCommandBusy_EmergencyStop, 1, 0) != 0) return;
            var entry = new SecurityAuditEntry { Action = "Motion.EStop", Username = _securityService?.CurrentUser?.Username ?? string.Empty, Result = AuditResult.Success };
            try
            {
                await EmergencyStopAsync(ct).ConfigureAwait(true);
            }
            catch (Exception ex) { entry.Result = AuditResult.Failure; entry.Detail = ex.Message; throw; }
            finally
            {
                Interlocked.Exchange(ref _isCommandBusy_EmergencyStop, 0);
                try { _audit?.Log(entry); } catch { }
            }
        }

        private int _isCommandBusy_AbsoluteMove;
        private AsyncPermissionCommand? _absoluteMoveCommand;
        [PermissionCommand("Motion.Move", CanExecute = nameof(CanAbsoluteMove))]
        private async Task AbsoluteMoveAsync(CancellationToken ct)
        {
            // Same shape as homing without the dialog: busy flag first, then hardware handle and
            // lease inside the try, with the lease released in finally.
            if (SelectedAxis == null || IsCommandBusy) return;
            var axis = SelectedAxis;
            IDisposable? lease = null;
            IsCommandBusy = true;
            try
            {
                var axisHandle = GetAxisHandle(axis);
                lease = TryAcquireAxisLease(axisHandle, "绝对移动");
                if (_leaseManager != null && lease == null) return;
                _host.Logger.Debug($"轴 {axis.Name} 绝对运动到 {AbsolutePositionMm}mm, 速度 {AbsoluteMoveSpeedMmPerSec}mm/s");
                StatusText = FormatText("Motion.AxisControl.AxisAbsoluteMovingFormat", "轴 {0} 绝对移动中", axis.Name);

                // Target and speed are read from the bound properties when the call starts; edits
                // made while the move runs do not affect it.
                bool success = await axisHandle.MoveAbsAsync(
                    AbsolutePositionMm,
                    velocity: AbsoluteMoveSpeedMmPerSec,
                    ct: ct);

                QueueRefreshSelectedAxisStatus();

                // A false result is reported as failure; exceptions, including cancellation, go to
                // the catch below.
                if (success)
                {
                    StatusText = FormatText("Motion.AxisControl.AxisAbsoluteMoveCompletedFormat", "轴 {0} 绝对移动完成", axis.Name);
                    _host.Logger.Info($"轴 {axis.Name} 绝对运动完成: {AbsolutePositionMm}mm");
                }
                else
                {
                    StatusText = FormatText("Motion.AxisControl.AxisAbsoluteMoveFailedFormat", "轴 {0} 绝对移动失败", axis.Name);
                    _host.Logger.Warn($"轴 {axis.Name} 绝对运动失败: {AbsolutePositionMm}mm");
                }
            }
            catch (Exception ex)
            {
                StatusText = FormatText("Motion.AxisControl.AxisAbsoluteMoveExceptionFormat", "轴 {0} 绝对移动异常: {1}", axis.Name, ex.Message);
                _host.Logger.Error($"轴 {axis.Name} 绝对运动异常: {ex.Message}", ex);
            }
            finally
            {
                IsCommandBusy = false;
                lease?.Dispose();
            }
        }
        public System.Windows.Input.ICommand AbsoluteMoveCommand => _absoluteMoveCommand ??= new AsyncPermissionCommand(_securityService, "Motion.Move", () => ExecuteCommand_AbsoluteMove(CancellationToken.None), () => CanAbsoluteMove());
        private async System.Threading.Tasks.Task ExecuteCommand_AbsoluteMove(CancellationToken ct = default)
        {
            if (Interlocked.CompareExchange(ref _isCommandBusy_AbsoluteMove, 1, 0) != 0) return;
            var entry = new SecurityAuditEntry { Action = "Motion.Move", Username = _securityService?.CurrentUser?.Username ?? string.Empty, Result = AuditResult.Success };
            try
            {
                await AbsoluteMoveAsync(ct).ConfigureAwait(true);
            }
            catch (Exception ex) { entry.Result = AuditResult.Failure; entry.Detail = ex.Message; throw; }
            finally
            {
                Interlocked.Exchange(ref _isCommandBusy_AbsoluteMove, 0);
                try { _audit?.Log(entry); } catch { }
            }
        }

        private int _isCommandBusy_RelativeMove;
        private AsyncPermissionCommand? _relativeMoveCommand;
        [PermissionCommand("Motion.Move", CanExecute = nameof(CanRelativeMove))]
        private async Task RelativeMoveAsync(CancellationToken ct)
        {
            if (SelectedAxis == null || IsCommandBusy) return;
            var axis = SelectedAxis;
            IDisposable? lease = null;
            IsCommandBusy = true;
            try
            {
                var axisHandle = GetAxisHandle(axis);
                lease = TryAcquireAxisLease(axisHandle, "相对移动");
                if (_leaseManager != null && lease == null) return;
                _host.Logger.Debug($"轴 {axis.Name} 相对运动 {RelativeDistanceMm}mm, 速度 {RelativeMoveSpeedMmPerSec}mm/s");
                StatusText = FormatText("Motion.AxisControl.AxisRelativeMovingFormat", "轴 {0} 相对移动中", axis.Name);

                // Distance and speed are likewise taken from the bound properties at call time,
                // and the signed distance is passed as it stands.
                bool success = await axisHandle.MoveRelAsync(
                    RelativeDistanceMm,
                    velocity: RelativeMoveSpeedMmPerSec,
                    ct: ct);

                QueueRefreshSelectedAxisStatus();

                if (success)
                {
                    StatusText = FormatText("Motion.AxisControl.AxisRelativeMoveCompletedFormat", "轴 {0} 相对移动完成", axis.Name);
                    _host.Logger.Info($"轴 {axis.Name} 相对运动完成: {RelativeDistanceMm}mm");
                }
                else
                {
                    StatusText = FormatText("Motion.AxisControl.AxisRelativeMoveFailedFormat", "轴 {0} 相对移动失败", axis.Name);
                    _host.Logger.Warn($"轴 {axis.Name} 相对运动失败: {RelativeDistanceMm}mm");
                }
            }
            catch (Exception ex)
            {
                StatusText = FormatText("Motion.AxisControl.AxisRelativeMoveExceptionFormat", "轴 {0} 相对移动异常: {1}", axis.Name, ex.Message);
                _host.Logger.Error($"轴 {axis.Name} 相对运动异常: {ex.Message}", ex);
            }
            finally
            {
                IsCommandBusy = false;
                lease?.Dispose();
            }
        }
        public System.Windows.Input.ICommand RelativeMoveCommand => _relativeMoveCommand ??= new AsyncPermissionCommand(_securityService, "Motion.Move", () => ExecuteCommand_RelativeMove(CancellationToken.None), () => CanRelativeMove());
        private async System.Threading.Tasks.Task ExecuteCommand_RelativeMove(CancellationToken ct = default)
        {
            if (Interlocked.CompareExchange(ref _isCommandBusy_RelativeMove, 1, 0) != 0) return;
            var entry = new SecurityAuditEntry { Action = "Motion.Move", Username = _securityService?.CurrentUser?.Username ?? string.Empty, Result = AuditResult.Success };
            try
            {
                await RelativeMoveAsync(ct).ConfigureAwait(true);
            }
            catch (Exception ex) { entry.Result = AuditResult.Failure; entry.Detail = ex.Message; throw; }
            finally
            {
                Interlocked.Exchange(ref _isCommandBusy_RelativeMove, 0);
                try { _audit?.Log(entry); } catch { }
            }
        }

        private int _isCommandBusy_ZeroCurrentPosition;
        private AsyncPermissionCommand? _zeroCurrentPositionCommand;
        [PermissionCommand("Motion.Zero", CanExecute = nameof(CanOperateAxis))]
        private async Task ZeroCurrentPositionAsync(CancellationToken ct)
        {
            if (SelectedAxis == null || IsCommandBusy) return;
            var axis = SelectedAxis;
            // Zeroing asks for confirmation the same way homing does; without a dialog service it
            // proceeds directly.
            if (_host.MessageDialog != null)
            {
                var confirm = await _host.MessageDialog.ShowConfirmAsync(FormatText("Motion.AxisControl.ConfirmZero", "确认将轴 {0} 当前位置清零？此操作不可撤销。", axis.Name), GetText("Motion.AxisControl.ConfirmZeroTitle", "清零确认"));
                if (confirm.Result != Prism.Dialogs.ButtonResult.OK)
                {
                    return;
                }
            }
            IDisposable? lease = null;
            IsCommandBusy = true;
            try
            {
                var axisHandle = GetAxisHandle(axis);
                lease = TryAcquireAxisLease(axisHandle, "清零");
                if (_leaseManager != null && lease == null) return;
                // Asks the hardware handle to set its current position to 0; a false result leaves
                // the displayed values unchanged.
                bool success = await axisHandle.SetPositionAsync(0, ct);

                if (success)
                {
                    // On success the displayed position, the absolute target and the row's
                    // position are set to 0 straight away instead of waiting for the queued
                    // refresh, so a following absolute move targets 0 rather than the old value.
                    CurrentPositionMm = 0;
                    AbsolutePositionMm = 0;
                    // Only a near-zero relative distance is snapped to exactly 0: 0.00005 becomes
                    // 0, while a real step such as 5 mm is kept for the next relative move.
                    if (Math.Abs(RelativeDistanceMm) < PositionTolerance)
                    {
                        RelativeDistanceMm = 0;
                    }

                    axis.PositionMm = 0;
                    StatusText = FormatText("Motion.AxisControl.AxisZeroCurrentPositionSuccessFormat", "轴 {0} 当前位置已清零", axis.Name);
                    _host.Logger.Info($"轴 {axis.Name} 当前位置已清零");
                }
                else
                {
                    StatusText = FormatText("Motion.AxisControl.AxisZeroCurrentPositionFailedFormat", "轴 {0} 当前位置清零失败", axis.Name);
                    _host.Logger.Warn($"轴 {axis.Name} 当前位置清零失败");
                }

                // Runs after both success and failure so the displayed values follow the hardware
                // again.
                QueueRefreshSelectedAxisStatus();
            }
            catch (Exception ex)
            {
                StatusText = FormatText("Motion.AxisControl.AxisZeroCurrentPositionExceptionFormat", "轴 {0} 当前位置清零异常: {1}", axis.Name, ex.Message);
                _host.Logger.Error($"轴 {axis.Name} 当前位置清零异常: {ex.Message}", ex);
            }
            finally
            {
                IsCommandBusy = false;
                lease?.Dispose();
            }
        }
        public System.Windows.Input.ICommand ZeroCurrentPositionCommand => _zeroCurrentPositionCommand ??= new AsyncPermissionCommand(_securityService, "Motion.Zero", () => ExecuteCommand_ZeroCurrentPosition(CancellationToken.None), () => CanOperateAxis());
        private async System.Threading.Tasks.Task ExecuteCommand_ZeroCurrentPosition(CancellationToken ct = default)
        {
            if (Interlocked.CompareExchange(ref _isCommandBusy_ZeroCurrentPosition, 1, 0) != 0) return;
            var entry = new SecurityAuditEntry { Action = "Motion.Zero", Username = _securityService?.CurrentUser?.Username ?? string.Empty, Result = AuditResult.Success };
            try
            {
                await ZeroCurrentPositionAsync(ct).ConfigureAwait(true);
            }
            catch (Exception ex) { entry.Result = AuditResult.Failure; entry.Detail = ex.Message; throw; }
            finally
            {
                Interlocked.Exchange(ref _isCommandBusy_ZeroCurrentPosition, 0);
                try { _audit?.Log(entry); } catch { }
            }
        }

        private int _isCommandBusy_ClearAxisError;
        private AsyncPermissionCommand? _clearAxisErrorCommand;
        [PermissionCommand("Motion.ClearError", CanExecute = nameof(CanOperateAxis))]
        private async Task ClearAxisErrorAsync(CancellationToken ct)
        {
            if (SelectedAxis == null || IsCommandBusy) return;
            var axis = SelectedAxis;
            IsCommandBusy = true;
            try
            {
                var axisHandle = GetAxisHandle(axis);
                bool success = await axisHandle.ClearErrorAsync(ct);

                if (success)
                {
                    // The row's alarm flag is cleared at once; the queued refresh sets it again
                    // from MotionStatus.Alarm if the hardware still reports an alarm.
                    axis.IsAlarm = false;
                    StatusText = FormatText("Motion.AxisControl.AxisClearErrorSuccessFormat", "轴 {0} 清错完成", axis.Name);
                    _host.Logger.Info($"轴 {axis.Name} 清错完成");
                }
                else
                {
                    StatusText = FormatText("Motion.AxisControl.AxisClearErrorFailedFormat", "轴 {0} 清错失败", axis.Name);
                    _host.Logger.Warn($"轴 {axis.Name} 清错失败");
                }

                QueueRefreshSelectedAxisStatus();
            }
            catch (Exception ex)
            {
                StatusText = FormatText("Motion.AxisControl.AxisClearErrorExceptionFormat", "轴 {0} 清错异常: {1}", axis.Name, ex.Message);
                _host.Logger.Error($"轴 {axis.Name} 清错异常: {ex.Message}", ex);
            }
            finally
            {
                IsCommandBusy = false;
            }
        }
        public System.Windows.Input.ICommand ClearAxisErrorCommand => _clearAxisErrorCommand ??= new AsyncPermissionCommand(_securityService, "Motion.ClearError", () => ExecuteCommand_ClearAxisError(CancellationToken.None), () => CanOperateAxis());
        private async System.Threading.Tasks.Task ExecuteCommand_ClearAxisError(CancellationToken ct = default)
        {
            if (Interlocked.CompareExchange(ref _isCommandBusy_ClearAxisError, 1, 0) != 0) return;
            var entry = new SecurityAuditEntry { Action = "Motion.ClearError", Username = _securityService?.CurrentUser?.Username ?? string.Empty, Result = AuditResult.Success };
            try
            {
                await ClearAxisErrorAsync(ct).ConfigureAwait(true);
            }
            catch (Exception ex) { entry.Result = AuditResult.Failure; entry.Detail = ex.Message; throw; }
            finally
            {
                Interlocked.Exchange(ref _isCommandBusy_ClearAxisError, 0);
                try { _audit?.Log(entry); } catch { }
            }
        }

        public AxisCtrlViewModel(
            MotionWorkbenchHost host,
            IMotionAxisCoordinator axisCoordinator,
            Lazy<IEquipmentSystem> equipmentService,
            IMotionTrajectoryPreview trajectoryPreviewService,
            CardCfgEditorViewModel cardCfgEditorViewModel,
            IResourceLeaseManager? leaseManager = null)
            : base((host ?? throw new ArgumentNullException(nameof(host))).Security, host.EventAggregator, host.Audit, host.MessageDialog)
        {
            _host = host;
            _axisCoordinator = axisCoordinator;
            _equipmentService = equipmentService;
            _trajectoryPreviewService = trajectoryPreviewService;
            _cardCfgEditorViewModel = cardCfgEditorViewModel;
            _leaseManager = leaseManager;
            _statusText = GetText("Motion.Ready", "准备就绪");
            // Captures the dispatcher of the constructing thread; the refresh loop and queued
            // refreshes post ApplyHardwareStates to it, so the instance needs to be created on the
            // UI thread.
            _dispatcher = Dispatcher.CurrentDispatcher;

            Axes = new ObservableCollection<AxisItemViewModel>();
            DisplayedAxes = new ObservableCollection<AxisItemViewModel>();
            // Subscribes to the card list and to each existing card so that adding, removing or
            // reshaping a card rebuilds the rows once they are loaded; Dispose removes these
            // handlers.
            _cardCfgEditorViewModel.Cards.CollectionChanged += Cards_CollectionChanged;
            foreach (var card in _cardCfgEditorViewModel.Cards)
            {
                card.PropertyChanged += Card_PropertyChanged;
            }
            // The parameter is ignored; the command only queues a hardware read for the selected
            // axis followed by a reapply of all rows.
            RefreshCommand = new RelayCommand(_ => QueueRefreshSelectedAxisStatus());
        }

        private string GetText(string key, string defaultValue)
        {
            // Falls back to the built-in default when there is no localization service or it
            // returns null.
            return _host.Localization?.GetText(key, defaultValue) ?? defaultValue;
        }

        private string FormatText(string key, string defaultFormat, params object[] args)
        {
            // The localized format decides the placeholder order; a format that refers to more
            // arguments than are supplied makes string.Format throw FormatException.
            return string.Format(GetText(key, defaultFormat), args);
        }

        private bool TryGetAxisHandle(AxisItemViewModel axis, out IMotionAxis axisHandle)
        {
            // The row's Index is used directly as a position in the host's hardware axis list. A
            // negative or too-large index, such as 5 when only 4 hardware axes exist, yields false
            // and a null handle that callers must not use.
            if (axis.Index >= 0 && axis.Index < _host.Hardware.Axes.Count)
            {
                axisHandle = _host.Hardware.Axes[axis.Index];
                return true;
            }

            axisHandle = null!;
            return false;
        }

        private IMotionAxis GetAxisHandle(AxisItemViewModel axis)
        {
            if (TryGetAxisHandle(axis, out var axisHandle))
            {
                return axisHandle;
            }

            // GetAxisHandle is the throwing form used by commands, whose catch blocks turn this
            // into status text.
            throw new InvalidOperationException($"Axis hardware object unavailable: {axis.Name}");
        }

        /// <summary>
        /// 轴参数数据（集合引用不变，始终支持 INotifyCollectionChanged）。
        /// </summary>
        public ObservableCollection<AxisItemViewModel> Axes { get; }
        public ObservableCollection<AxisItemViewModel> DisplayedAxes { get; }
        /// <summary>
        /// False both when there is no scope and when the scope is empty because every path given
        /// was blank.
        /// </summary>
        public bool IsAxisScopeActive => _axisScope is { Count: > 0 };
        public System.Windows.Input.ICommand RefreshCommand { get; }

        private AxisParamDebugViewModel? _paramDebugViewModel;
        public AxisParamDebugViewModel? ParamDebugViewModel
        {
            get => _paramDebugViewModel;
            private set => SetProperty(ref _paramDebugViewModel, value);
        }

        public AxisItemViewModel? SelectedAxis
        {
            get => _selectedAxis;
            set
            {
                // SetProperty reports no change when the same row is assigned again, so none of
                // the follow-up work runs in that case.
                if (SetProperty(ref _selectedAxis, value))
                {
                    SelectedAxisName = value?.Name ?? "-";
                    // While the view is inactive the status read is skipped; Activate queues one
                    // when the view comes back.
                    if (_isActive)
                    {
                        QueueRefreshSelectedAxisStatus();
                    }
                    // A new parameter debug view model is built on every selection change, bound
                    // to that axis's hardware handle.
                    UpdateParamDebugViewModel();
                    RaiseCanExecuteChanged();
                }
            }
        }

        public string SelectedAxisName
        {
            get => _selectedAxisName;
            private set => SetProperty(ref _selectedAxisName, value);
        }

        public double CurrentPositionMm
        {
            get => _currentPositionMm;
            private set => SetProperty(ref _currentPositionMm, value, PositionTolerance);
        }

        public bool IsAxisEnabled
        {
            get => _isAxisEnabled;
            private set
            {
                if (SetProperty(ref _isAxisEnabled, value))
                {
                    // ServoButtonText is computed from IsAxisEnabled, so it is announced whenever
                    // this flag actually changes.
                    OnPropertyChanged(nameof(ServoButtonText));
                }
            }
        }

        public bool IsAxisHomed
        {
            get => _isAxisHomed;
            private set => SetProperty(ref _isAxisHomed, value);
        }

        public bool IsAxisMoving
        {
            get => _isAxisMoving;
            private set => SetProperty(ref _isAxisMoving, value);
        }

        public string StatusText
        {
            get => _statusText;
            private set => SetProperty(ref _statusText, value);
        }

        public double JogSpeedMmPerSec
        {
            get => _jogSpeedMmPerSec;
            // Speed changes re-evaluate CanExecute because CanJog and the move predicates require
            // a speed above 0; for example, entering 0 here disables both jog buttons.
            set { if (SetProperty(ref _jogSpeedMmPerSec, value)) RaiseCanExecuteChanged(); }
        }

        public double AbsoluteMoveSpeedMmPerSec
        {
            get => _absoluteMoveSpeedMmPerSec;
            set { if (SetProperty(ref _absoluteMoveSpeedMmPerSec, value)) RaiseCanExecuteChanged(); }
        }

        public double RelativeMoveSpeedMmPerSec
        {
            get => _relativeMoveSpeedMmPerSec;
            set { if (SetProperty(ref _relativeMoveSpeedMmPerSec, value)) RaiseCanExecuteChanged(); }
        }

        public double AbsolutePositionMm
        {
            get => _absolutePositionMm;
            // Target and distance play no part in CanExecute, so their setters raise no
            // CanExecuteChanged.
            set => SetProperty(ref _absolutePositionMm, value);
        }

        public double RelativeDistanceMm
        {
            get => _relativeDistanceMm;
            set => SetProperty(ref _relativeDistanceMm, value);
        }

        public bool AllAxesEnabled
        {
            get => _allAxesEnabled;
            private set
            {
                if (SetProperty(ref _allAxesEnabled, value))
                {
                    // AllServoButtonText is computed from AllAxesEnabled, so it is announced
                    // together with it.
                    OnPropertyChanged(nameof(AllServoButtonText));
                }
            }
        }

        /// <summary>
        /// The release label is shown while the selected axis is enabled, the enable label
        /// otherwise.
        /// </summary>
        public string ServoButtonText => IsAxisEnabled ? GetText("Motion.AxisControl.ServoRelease", "放松") : GetText("Motion.AxisControl.ServoEnable", "激磁");

        public string AllServoButtonText => AllAxesEnabled ? GetText("Motion.AxisControl.AllServoRelease", "全部放松") : GetText("Motion.AxisControl.AllServoEnable", "全部激磁");

        public bool IsCommandBusy
        {
            get => _isCommandBusy;
            // Every change refreshes all command states, since most Can* predicates read this
            // flag.
            private set { if (SetProperty(ref _isCommandBusy, value)) RaiseCanExecuteChanged(); }
        }

        public void LoadAxisParams()
        {
            // Loads the rows only the first time; later calls from SetAxisScope, TrySelectAxis and
            // Activate reuse them until ReloadAxisParams or a card change forces a rebuild.
            if (_axesLoaded)
            {
                return;
            }

            LoadAxes();
            _axesLoaded = true;
        }

        public void ReloadAxisParams()
        {
            // Rebuilds even when already loaded; the card event handlers call this.
            LoadAxes();
            _axesLoaded = true;
            RaiseCanExecuteChanged();
        }

        public void SetAxisScope(IEnumerable<string> axisPaths)
        {
            ArgumentNullException.ThrowIfNull(axisPaths);
            // Blank entries are dropped, and matching ignores case. If every entry is blank the
            // set is empty but not null, so IsAxisScopeActive is false while RefreshDisplayedAxes
            // shows no rows.
            _axisScope = new HashSet<string>(axisPaths.Where(item => !string.IsNullOrWhiteSpace(item)), StringComparer.OrdinalIgnoreCase);
            OnPropertyChanged(nameof(IsAxisScopeActive));
            // Makes sure rows exist before filtering; on a first load LoadAxes has already applied
            // the new scope and selected the first row shown.
            LoadAxisParams();
            RefreshDisplayedAxes();
            // The selection is kept while it is still shown; otherwise it moves to the first row
            // shown, or to null when the scope hides every row.
            if (SelectedAxis == null || !DisplayedAxes.Contains(SelectedAxis))
            {
                SelectedAxis = DisplayedAxes.FirstOrDefault();
            }
        }

        public bool TrySelectAxis(string axisPath)
        {
            if (string.IsNullOrWhiteSpace(axisPath))
            {
                return false;
            }

            LoadAxisParams();
            var globalIndex = -1;
            // Finds the hardware axis whose Key equals the path, ignoring case; the first match
            // wins, and its position is compared against each row's Index.
            for (var index = 0; index < _host.Hardware.Axes.Count; index++)
            {
                if (string.Equals(_host.Hardware.Axes[index].Key, axisPath, StringComparison.OrdinalIgnoreCase))
                {
                    globalIndex = index;
                    break;
                }
            }
            if (globalIndex < 0)
            {
                StatusText = FormatText("Motion.AxisControl.ResourceAxisMissingFormat", "未找到轴资源: {0}", axisPath);
                return false;
            }

            // Searching DisplayedAxes rather than Axes means an axis hidden by the current scope
            // is reported as not listed even though the hardware has it.
            var axisVm = DisplayedAxes.FirstOrDefault(item => item.Index == globalIndex);
            if (axisVm == null)
            {
                StatusText = FormatText("Motion.AxisControl.ResourceAxisNotListedFormat", "轴资源未出现在当前配置列表: {0}", axisPath);
                return false;
            }

            // Setting SelectedAxis runs the usual selection work (a status refresh when active, a
            // new debug panel, command states) before the status text below is written.
            SelectedAxis = axisVm;
            StatusText = FormatText("Motion.AxisControl.ResourceAxisSelectedFormat", "已定位到轴: {0}", axisVm.Name);
            return true;
        }

        public void Activate()
        {
            LoadAxisParams();
            // The loop starts only once per instance; Deactivate does not stop it, it only makes
            // each pass skip its work until Activate runs again.
            if (!_refreshLoopStarted)
            {
                _refreshLoopStarted = true;
                // Task.Run moves the whole loop, including its delays and hardware reads, off the
                // UI thread.
                AsyncUi.FireAndForget(() => Task.Run(() => RefreshLoopAsync(_refreshCts.Token)), "AxisControl.RefreshLoop");
            }
            _isActive = true;
            QueueRefreshSelectedAxisStatus();
        }

        /// <summary>
        /// For Prism's IRegionMemberLifetime, true keeps this instance in its region when it is
        /// deactivated, so rows, selection and loop survive navigating away.
        /// </summary>
        public bool KeepAlive => true;

        public void Deactivate()
        {
            _isActive = false;
        }

        private void AxisItem_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Runs for every property change on a row, and each time copies the whole row back
            // into its parameter object.
            if (sender is not AxisItemViewModel axisVm)
            {
                return;
            }

            // FindAxisParam looks in the card editor first and falls back to the hardware axis's
            // own Parameters; a row matched by neither is ignored.
            var axisParam = FindAxisParam(axisVm.CardId, axisVm.Index);
            if (axisParam == null)
            {
                return;
            }

            ApplyAxisItemToParam(axisVm, axisParam);
        }

        /// <summary>
        /// Maps a global row index to a card-local one by subtracting the axis counts of earlier
        /// cards. With cards of AxisCount 4 (id 0) and 2 (id 1), global index 5 on card 1 gives
        /// local 5 on the first card, where the id does not match, then 5 - 4 = 1 on the second,
        /// returning its AxisParams[1].
        /// </summary>
        private AxisParam? FindAxisParam(int cardId, int globalIndex)
        {
            var offset = 0;
            foreach (var card in _cardCfgEditorViewModel.Cards)
            {
                var localIndex = globalIndex - offset;
                if (card.CardId == cardId && localIndex >= 0 && localIndex < card.AxisParams.Count)
                {
                    return card.AxisParams[localIndex];
                }

                offset += card.AxisCount;
            }

            if (globalIndex >= 0 && globalIndex < _host.Hardware.Axes.Count)
            {
                return _host.Hardware.Axes[globalIndex].Parameters;
            }

            return null;
        }

        private static void ApplyAxisItemToParam(AxisItemViewModel axisVm, AxisParam axisParam)
        {
            // The handler only resolves which parameter object to update; AxisParamMapper does the
            // copying.
            AxisParamMapper.ApplyViewModelToParamPreservingIndex(axisVm, axisParam);
        }

        private void Cards_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Handlers move from removed cards to added ones before any reload, so property
            // changes on newly added cards also trigger a rebuild.
            if (e.OldItems != null)
            {
                foreach (CardCfgItem card in e.OldItems)
                {
                    card.PropertyChanged -= Card_PropertyChanged;
                }
            }

            if (e.NewItems != null)
            {
                foreach (CardCfgItem card in e.NewItems)
                {
                    card.PropertyChanged += Card_PropertyChanged;
                }
            }

            // Before the first load there are no rows to rebuild, so changes are only tracked.
            if (_axesLoaded)
            {
                ReloadAxisParams();
            }
        }

        private void Card_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only AxisCount and CardType changes rebuild the rows; edits to other card properties
            // leave them as they are.
            if (_axesLoaded && (e.PropertyName == nameof(CardCfgItem.AxisCount) || e.PropertyName == nameof(CardCfgItem.CardType)))
            {
                ReloadAxisParams();
            }
        }

        private void LoadAxes()
        {
            lock (_axesSync)
            {
                foreach (var axis in Axes)
                {
                    // Old rows are detached before they are dropped, so later edits through
                    // references to them no longer write into parameter objects.
                    axis.PropertyChanged -= AxisItem_PropertyChanged;
                }

                Axes.Clear();

                // index runs across all cards and gives each row a global position: a card with 3
                // axes followed by one with 2 yields indexes 0 to 2 and 3 to 4.
                var index = 0;

                _host.Logger.Debug($"Loading axes from card config editor, card count: {_cardCfgEditorViewModel.Cards.Count}");

                foreach (var card in _cardCfgEditorViewModel.Cards)
                {
                    for (var axisIndex = 0; axisIndex < card.AxisParams.Count; axisIndex++)
                    {
                        var axisCfg = card.AxisParams[axisIndex];

                        // The running index is written into the editor's AxisParam object itself,
                        // so the card editor's parameters carry the same global index as the row.
                        axisCfg.Index = index;

                        var axisVm = new AxisItemViewModel(axisCfg, card.CardId);
                        axisVm.PropertyChanged += AxisItem_PropertyChanged;
                        Axes.Add(axisVm);

                        _host.Logger.Debug($"Added axis {index}: {axisCfg.Name}, CardId: {card.CardId}, IsEnabled: {axisCfg.IsEnabled}");
                        index++;
                    }
                }
            }

            _host.Logger.Debug($"Axes collection count: {Axes.Count}");

            // Display filtering, selection and default speeds happen after the lock is released;
            // each of them raises property or collection change notifications.
            RefreshDisplayedAxes();
            if (DisplayedAxes.Count > 0)
            {
                // After a rebuild the first row shown is selected, replacing any earlier
                // selection.
                SelectedAxis = DisplayedAxes[0];

                // Fallback speeds apply only to speeds at 0 or below. The initial 10 mm/s values
                // stay as they are, whereas a jog speed set to 0 becomes the first row's maximum
                // velocity.
                var defaultSpeed = DisplayedAxes[0].MaxVelocityMmPerSec;
                if (JogSpeedMmPerSec <= 0) JogSpeedMmPerSec = defaultSpeed;
                if (AbsoluteMoveSpeedMmPerSec <= 0) AbsoluteMoveSpeedMmPerSec = defaultSpeed;
                if (RelativeMoveSpeedMmPerSec <= 0) RelativeMoveSpeedMmPerSec = defaultSpeed;
            }

            // 轴列表加载完成时初始化运动参数调试面板（需要 SelectedAxis）
            UpdateParamDebugViewModel();

            StatusText = IsAxisScopeActive
                ? $"已加载 {DisplayedAxes.Count} 个点位关联轴"
                : FormatText("Motion.AxisControl.AxesLoadedFormat", "已加载 {0} 个轴", Axes.Count);
            RaiseCanExecuteChanged();
        }

        private void RefreshDisplayedAxes()
        {
            DisplayedAxes.Clear();
            foreach (var axis in Axes)
            {
                // A row passes when there is no scope, or when its Index points at a hardware axis
                // whose Key is in the scope; under any scope a row with no hardware axis is
                // hidden.
                if (_axisScope == null || (axis.Index >= 0 && axis.Index < _host.Hardware.Axes.Count && _axisScope.Contains(_host.Hardware.Axes[axis.Index].Key)))
                {
                    DisplayedAxes.Add(axis);
                }
            }
        }

        private async Task RefreshLoopAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // The delay comes first, so the first read happens one interval after the loop
                    // starts; cancellation during the delay throws OperationCanceledException,
                    // which ends the loop.
                    await Task.Delay(RefreshIntervalMs, cancellationToken);
                    // While inactive or disposed the loop keeps ticking but reads nothing.
                    if (_disposed || !_isActive)
                    {
                        continue;
                    }

                    // 后台线程：调 Refresh() 批量读取硬件状态
                    await Task.Run(RefreshHardwareStates, cancellationToken);

                    // UI 线程：将已刷新的值应用到 ViewModel
                    _dispatcher.BeginInvoke(() =>
                    {
                        // Checked again on the UI thread because Deactivate or Dispose may have
                        // run between the background read and this callback.
                        if (!_disposed && _isActive)
                            ApplyHardwareStates();
                    });
                }
                catch (OperationCanceledException)
                {
                    // Cancellation from the delay or the background read ends the loop instead of
                    // being logged.
                    break;
                }
                catch (Exception ex)
                {
                    // Any other failure is logged, and the loop carries on with the next pass, so
                    // one failed read does not end refreshing.
                    _host.Logger.Error($"轴状态刷新异常: {ex.Message}", null);
                }
            }
        }

        /// <summary>
        /// 刷新所有轴的硬件状态快照（后台线程调用，不访问 UI 属性）。
        /// </summary>
        private void RefreshHardwareStates()
        {
            // Reads every hardware axis, including ones hidden by the scope or without a row, so
            // ApplyHardwareStates finds fresh values for every row.
            var axes = _host.Hardware.Axes;
            for (var index = 0; index < axes.Count; index++)
            {
                axes[index].Refresh();
            }
        }

        /// <summary>
        /// 将硬件刷新后的状态值应用到 ViewModel 属性（UI 线程调用）。
        /// </summary>
        private void ApplyHardwareStates()
        {
            BatchUpdate(() =>
            {
                // Starts true and is cleared by any row that lacks a hardware axis or has a
                // disabled one; with no rows the loop never runs, and AllAxesEnabled becomes true.
                bool allEnabled = true;

                for (var index = 0; index < Axes.Count; index++)
                {
                    var axisItem = Axes[index];
                    if (TryGetAxisHandle(axisItem, out var axisHandle))
                    {
                        axisItem.IsEnabled = axisHandle.IsEnabled;
                        axisItem.RefreshIsEnabled();
                        axisItem.IsHomed = axisHandle.IsHomed;
                        // Moving is taken as the inverse of the handle's IsIdle flag, not from the
                        // Moving status bit.
                        axisItem.IsMoving = !axisHandle.IsIdle;
                        axisItem.PositionMm = axisHandle.PositionMm;

                        var status = axisHandle.Status;
                        // The home-signal indicator is also lit once the axis is homed, even when
                        // the raw HomeSignal bit is clear.
                        axisItem.IsHomeSignal = status.HasFlag(MotionStatus.HomeSignal) || axisHandle.IsHomed;
                        axisItem.IsAlarm = status.HasFlag(MotionStatus.Alarm);
                        axisItem.IsHardPositiveLimit = status.HasFlag(MotionStatus.PositiveLimit);
                        axisItem.IsHardNegativeLimit = status.HasFlag(MotionStatus.NegativeLimit);
                        // Soft-limit flags are worked out here from the row's settings and the
                        // read position, and they include the boundary itself: with a positive
                        // limit of 100 mm, positions 100 and 100.5 set the flag while 99.9 does
                        // not. With soft limits turned off, both flags are false.
                        axisItem.IsSoftPositiveLimit = axisItem.EnableSoftLimit && axisHandle.PositionMm >= axisItem.SoftLimitPositiveMm;
                        axisItem.IsSoftNegativeLimit = axisItem.EnableSoftLimit && axisHandle.PositionMm <= axisItem.SoftLimitNegativeMm;

                        if (!axisHandle.IsEnabled)
                        {
                            allEnabled = false;
                        }
                    }
                    else
                    {
                        allEnabled = false;
                    }
                }

                AllAxesEnabled = allEnabled;

                // The selected-axis properties come from the same refreshed handle; if the
                // selection has no hardware axis, they keep their previous values.
                if (SelectedAxis != null
                    && TryGetAxisHandle(SelectedAxis, out var selectedAxisHandle))
                {
                    CurrentPositionMm = selectedAxisHandle.PositionMm;
                    IsAxisEnabled = selectedAxisHandle.IsEnabled;
                    IsAxisHomed = selectedAxisHandle.IsHomed;
                    IsAxisMoving = !selectedAxisHandle.IsIdle;
                    // StatusText is rewritten from the hardware status only when that text changes,
                    // so a message a command writes stays until the axis state changes.
                    var hardwareStatusText = BuildStatusText(selectedAxisHandle.Status);
                    if (hardwareStatusText != _hardwareStatusText)
                    {
                        _hardwareStatusText = hardwareStatusText;
                        StatusText = hardwareStatusText;
                    }
                }
            });
        }

        private void QueueRefreshSelectedAxisStatus()
        {
            // _disposed is checked both before queuing and inside the task, since Dispose may run
            // between the two.
            if (_disposed) return;
            // 命令执行后立即触发一次硬件状态刷新，不等待下一个刷新周期。
            // 放到线程池执行，避免阻塞 UI。
            _ = Task.Run(() =>
            {
                if (_disposed) return;
                // Only the selected axis is read again, yet ApplyHardwareStates then reapplies
                // every row from whatever each handle last held.
                if (SelectedAxis != null && TryGetAxisHandle(SelectedAxis, out var axisHandle))
                {
                    axisHandle.Refresh();
                }
                // BeginInvoke queues the apply without waiting, so the thread-pool task finishes
                // straight away.
                _dispatcher.BeginInvoke(() =>
                {
                    if (!_disposed) ApplyHardwareStates();
                });
            });
        }

        /// <summary>
        /// Same all-enabled rule as ApplyHardwareStates, but using current handle values without a
        /// hardware read; an empty row list gives false, and the scan stops at the first row that
        /// fails.
        /// </summary>
        private void UpdateAllAxesEnabled()
        {
            if (Axes.Count == 0)
            {
                AllAxesEnabled = false;
                return;
            }

            bool allEnabled = true;
            foreach (var axis in Axes)
            {
                if (!TryGetAxisHandle(axis, out var axisHandle) || !axisHandle.IsEnabled)
                {
                    allEnabled = false;
                    break;
                }
            }

            AllAxesEnabled = allEnabled;
        }

        private void UpdateParamDebugViewModel()
        {
            // Reads _selectedAxis directly; when nothing is selected or the selected row has no
            // hardware axis, the panel is cleared to null.
            if (_selectedAxis != null && TryGetAxisHandle(_selectedAxis, out var axisHandle))
            {
                ParamDebugViewModel = new AxisParamDebugViewModel(_host.Logger, axisHandle, _host.EventAggregator, _selectedAxis, _host.Localization, _trajectoryPreviewService);
            }
            else
            {
                ParamDebugViewModel = null;
            }
        }

        public void EnsureParamDebugInitialized()
        {
            // Does nothing when no panel exists.
            ParamDebugViewModel?.EnsureInitialized();
        }

        /// <summary>
        /// 手动保存轴参数到板卡配置文件（应用联机参数 + 写入 **cfg 文件）
        /// 保存完成后，轴参数控件会自动刷新为最新数据（LoadAxes 重新加载）
        /// </summary>
        private void SaveAxisParams()
        {
            try
            {
                // The staleness check runs first; when it returns false nothing is written, and
                // the user is asked to confirm and save again.
                if (!_cardCfgEditorViewModel.EnsureNotStaleForSave())
                {
                    StatusText = GetText("Motion.AxisControl.ConfigRefreshedReconfirm", "底层运动配置已更新，已刷新为最新，请确认后重新保存");
                    return;
                }
                if (_cardCfgEditorViewModel.SelectedCard == null)
                {
                    StatusText = GetText("Motion.AxisControl.NoCardCannotSave", "未选择板卡，无法保存轴参数");
                    return;
                }

                var selectedCard = _cardCfgEditorViewModel.SelectedCard;
                // activeCard is the running card with the same CardId, or null when there is none,
                // and it is passed on as it is.
                var activeCard = _host.CardService.Cards.FirstOrDefault(card => card.CardId == selectedCard.CardId);

                // 从当前轴控件中采集指定板卡的所有轴参数（orderby Index 保证与 cfg 文件中顺序一致）
                var axisParams = Axes
                    .Where(axis => axis.CardId == selectedCard.CardId)
                    .OrderBy(axis => axis.Index)
                    .Select(AxisParamMapper.CreateParamFromViewModel)
                    .ToList();

                // Only rows of the selected card are written; rows of other cards keep their edits
                // in memory only.
                _host.CardCfg.ApplyAxisParamsAndSave(_cardCfgEditorViewModel.Cards, selectedCard, axisParams, activeCard);
                _cardCfgEditorViewModel.ReloadMotionAxisParamsAndVariables();

                // No toast is shown when the host has no toast service.
                _host.Toast?.PublishToast(FormatText("Motion.AxisControl.AxisParamsSavedToastFormat", "轴参数已保存：{0}，共 {1} 个轴", selectedCard.Name, axisParams.Count), ToastLevel.Success, 3000);

                StatusText = FormatText("Motion.AxisControl.AxisParamsSavedFormat", "轴参数已写入并保存: {0}", selectedCard.Name);
                _host.Logger.Info($"轴参数已写入并保存: {selectedCard.Name} (Id={selectedCard.CardId})");
            }
            catch (Exception ex)
            {
                // Failures end here as status text and a log entry, so ExecuteCommand_Save
                // receives no exception from this path.
                StatusText = FormatText("Motion.AxisControl.AxisParamsSaveFailedFormat", "轴参数保存失败: {0}", ex.Message);
                _host.Logger.Error($"轴参数保存失败: {ex.Message}", ex);
            }
        }

        private void RaiseCanExecuteChanged()
        {
            // Reading each command property builds any command that does not exist yet, so after
            // this call all thirteen exist; RefreshCommand is not included.
            RaiseCanExecuteChanged(ToggleServoCommand);
            RaiseCanExecuteChanged(ToggleAllServoCommand);
            RaiseCanExecuteChanged(HomeCommand);
            RaiseCanExecuteChanged(StopCommand);
            RaiseCanExecuteChanged(JogPositiveCommand);
            RaiseCanExecuteChanged(JogNegativeCommand);
            RaiseCanExecuteChanged(JogStopCommand);
            RaiseCanExecuteChanged(EmergencyStopCommand);
            RaiseCanExecuteChanged(AbsoluteMoveCommand);
            RaiseCanExecuteChanged(RelativeMoveCommand);
            RaiseCanExecuteChanged(ZeroCurrentPositionCommand);
            RaiseCanExecuteChanged(ClearAxisErrorCommand);
            RaiseCanExecuteChanged(SaveCommand);
        }

        private static void RaiseCanExecuteChanged(System.Windows.Input.ICommand command)
        {
            // Dispatches on the concrete command type; commands of any other type are left alone.
            switch (command)
            {
                case RelayCommand relay:
                    relay.RaiseCanExecuteChanged();
                    break;
                case PermissionCommand permission:
                    permission.RaiseCanExecuteChanged();
                    break;
                case AsyncPermissionCommand asyncPermission:
                    asyncPermission.RaiseCanExecuteChanged();
                    break;
            }
        }

        /// <summary>
        /// Idempotent. Setting _disposed first means any dispatcher callbacks or refresh tasks
        /// already queued find it set and skip their work. The token source is cancelled before it
        /// is disposed, so the loop sees the cancellation. Jog leases still held are released.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            // Detaches from the card editor so its card changes no longer reach this instance.
            _cardCfgEditorViewModel.Cards.CollectionChanged -= Cards_CollectionChanged;
            foreach (var card in _cardCfgEditorViewModel.Cards)
            {
                card.PropertyChanged -= Card_PropertyChanged;
            }
            _refreshCts.Cancel();
            _refreshCts.Dispose();
            foreach (var lease in _activeJogLeases.Values) lease.Dispose();
            _activeJogLeases.Clear();
        }

        /// <summary>获取当前状态的中文描述</summary>
        private string BuildStatusText(MotionStatus status)
        {
            // With no selection a fixed message is returned. Otherwise each set flag adds its text
            // in a fixed order, joined by 、: with the default texts Enabled plus InPosition gives
            // 使能、到位, and MotionStatus.None gives 无状态.
            if (SelectedAxis == null)
            {
                return GetText("Motion.AxisControl.NoAxisSelected", "未选择轴");
            }

            var parts = new List<string>();

            if (status == MotionStatus.None)
            {
                parts.Add(GetText("Motion.AxisControl.StateNone", "无状态"));
            }
            else
            {
                // A status whose set flags are all outside this list produces an empty string.
                if (status.HasFlag(MotionStatus.Enabled)) parts.Add(GetText("Motion.AxisControl.StateEnabled", "使能"));
                if (status.HasFlag(MotionStatus.Moving)) parts.Add(GetText("Motion.AxisControl.StateMoving", "运动中"));
                if (status.HasFlag(MotionStatus.InPosition)) parts.Add(GetText("Motion.AxisControl.StateInPosition", "到位"));
                if (status.HasFlag(MotionStatus.Homed)) parts.Add(GetText("Motion.AxisControl.StateHomed", "已回零"));
                if (status.HasFlag(MotionStatus.PositiveLimit)) parts.Add(GetText("Motion.AxisControl.StatePositiveLimit", "正限位"));
                if (status.HasFlag(MotionStatus.NegativeLimit)) parts.Add(GetText("Motion.AxisControl.StateNegativeLimit", "负限位"));
                if (status.HasFlag(MotionStatus.HomeSignal)) parts.Add(GetText("Motion.AxisControl.StateHomeSignal", "原点信号"));
                if (status.HasFlag(MotionStatus.Alarm)) parts.Add(GetText("Motion.AxisControl.StateAlarm", "报警"));
                if (status.HasFlag(MotionStatus.EmergencyStop)) parts.Add(GetText("Motion.AxisControl.StateEmergencyStop", "急停"));
            }

            return string.Join("、", parts);
        }
    }
}
