/*
 * Tunes one motion axis's velocity profile, previews the resulting acceleration, velocity and
 * position curves in an OxyPlot chart, and commands an absolute move or a stop. Each parameter
 * setter clamps its input and recomputes the preview. The preview either asks
 * IMotionTrajectoryPreview for an S-curve plan or computes trapezoid and transition-time phases
 * locally. It then fills four parallel sample lists that UpdatePlot copies into the chart's three
 * line series. EnsureInitialized must run before the view is used, so that the parameters are
 * seeded from the axis item and the first preview is drawn. The move and stop commands are
 * permission-checked and guarded against re-entry, and each run that passes the guard writes an
 * audit entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using CommunityToolkit.Mvvm.Input;
using RelayCommand = CommunityToolkit.Mvvm.Input.RelayCommand;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using Prism.Events;
using SDM.Core.Abstractions;
using SDM.UI.Foundation.Mvvm;
using SDM.UI.Foundation.Localization;
using SDM.Motion.Abstractions;
using SDM.Motion.Models;
using SDM.Core.Security;

namespace Plugin.Platform.Motion.Wpf.ViewModels
{
    /// <summary>
    /// Inherits SecuredObservableObject, whose _securityService, _audit and RefreshAllCommands
    /// members are used by the command code below.
    /// </summary>
    public class AxisParamDebugViewModel : SecuredObservableObject
    {
        private readonly ILogService _logger;
        private readonly IMotionAxis _axis;
        private readonly AxisItemViewModel _axisItem;
        /// <summary>
        /// May be null; GetText then returns the built-in default strings.
        /// </summary>
        private readonly ILocalizationService? _localizationService;
        /// <summary>
        /// Required: the constructor throws when it is null, and both the S-curve preview and the
        /// S-curve move plan go through it.
        /// </summary>
        private readonly IMotionTrajectoryPreview _trajectoryPreviewService;

        [PermissionCommand("Motion.Move", CanExecute = nameof(CanExecuteMove))]
        private async Task ExecuteMoveAsync(CancellationToken ct)
        {
            // _axisItem supplies the name for logging and receives the applied parameters, so
            // without it nothing runs. _isMoveBusy makes a second call return while one move is
            // still awaited.
            if (_axisItem == null || _isMoveBusy) return;

            // The flag is set before RefreshAllCommands so that CanExecuteMove reports false and
            // the move command is disabled for the whole move.
            _isMoveBusy = true;
            RefreshAllCommands();
            try
            {
                // These start from the values the preview uses for trapezoid and transition-time
                // modes; the S-curve branch below replaces all three.
                var commandedVelocity = MaxVelocity;
                var effectiveAcceleration = GetEffectiveAcceleration();
                var effectiveDeceleration = GetEffectiveDeceleration();
                // Uses the same stored CurrentPosition the preview uses; the position is not
                // re-read from the axis here.
                var distance = Math.Abs(TargetPosition - CurrentPosition);
                if (IsSCurveMode)
                {
                    // Same inputs and the same 0.02 value as the S-curve call in PreviewCurve, so
                    // the plan here matches the one previewed for the same parameters.
                    var motionPlan = _trajectoryPreviewService.PlanSCurve(
                        distance,
                        StartVelocity,
                        0,
                        MaxVelocity,
                        Acceleration,
                        Deceleration,
                        MaxJerk,
                        0.02);

                    // An infeasible plan aborts before any parameter is written to the axis. The
                    // method returns normally, so the audit entry still records success.
                    if (!motionPlan.IsFeasible)
                    {
                        _logger.Warn($"轴 {_axisItem.Name} 运动距离不足以在当前起始速度下安全停下，已取消执行。目标={TargetPosition}, 距离={distance}mm");
                        return;
                    }

                    // In S-curve mode the move is commanded at the plan's peak velocity. The
                    // plan's peak acceleration and deceleration are what get written to the
                    // parameters below.
                    commandedVelocity = motionPlan.PeakVelocityMmPerSec;
                    effectiveAcceleration = motionPlan.PeakAccelerationMmPerSec2;
                    effectiveDeceleration = motionPlan.PeakDecelerationMmPerSec2;
                }

                // Parameters go both to the axis item shown in the UI and to the axis's own
                // parameter set before MoveAbsAsync is called. MaxVelocity, not the commanded
                // velocity, is stored as the velocity value.
                _axisItem.StartingVelocity = StartVelocity;
                _axisItem.MaxVelocityMmPerSec = MaxVelocity;
                _axisItem.AccelerationMmPerSec2 = effectiveAcceleration;
                _axisItem.DecelerationMmPerSec2 = effectiveDeceleration;
                _axisItem.ProfileType = ProfileType;
                _axisItem.MaxJerk = MaxJerk;
                _axisItem.TransitionTimeMs = TransitionTimeMs;
                _axis.Parameters.StartingVelocity = StartVelocity;
                _axis.Parameters.MaxVelocityMmPerSec = MaxVelocity;
                _axis.Parameters.AccelerationMmPerSec2 = effectiveAcceleration;
                _axis.Parameters.DecelerationMmPerSec2 = effectiveDeceleration;
                _axis.Parameters.ProfileType = ProfileType;
                _axis.Parameters.MaxJerk = MaxJerk;
                _axis.Parameters.TransitionTimeMs = TransitionTimeMs;

                _logger.Info($"轴 {_axisItem.Name} 执行运动: 目标={TargetPosition}, 速度={commandedVelocity}, 模式={ProfileType}");
                // A false result is logged as a warning and does not throw.
                var success = await _axis.MoveAbsAsync(TargetPosition, commandedVelocity, ct: ct);
                if (success)
                {
                    _logger.Info($"轴 {_axisItem.Name} 运动完成: 目标={TargetPosition}");
                }
                else
                {
                    _logger.Warn($"轴 {_axisItem.Name} 运动失败: 目标={TargetPosition}");
                }
            }
            catch (Exception ex)
            {
                // Logged and then rethrown so that ExecuteCommand_ExecuteMove can mark its audit
                // entry as failed.
                _logger.Error($"轴 {_axisItem.Name} 执行运动异常: {ex.Message}", ex);
                throw;
            }
            finally
            {
                // Runs after success, after the early return from the feasibility check, and after
                // an exception, so the move command is always re-enabled.
                _isMoveBusy = false;
                RefreshAllCommands();
            }
        }

        [PermissionCommand("Motion.EStop", CanExecute = nameof(CanStopMove))]
        private async Task StopMoveAsync(CancellationToken ct)
        {
            // There is no busy check here, so a stop can be issued while a move is in progress.
            if (_axisItem == null)
            {
                return;
            }

            try
            {
                // Any exception from StopAsync is logged and rethrown so that the audit wrapper
                // records a failure.
                await _axis.StopAsync(ct);
                _logger.Info($"轴 {_axisItem.Name} 已停止");
            }
            catch (Exception ex)
            {
                _logger.Error($"轴 {_axisItem.Name} 停止失败: {ex.Message}", ex);
                throw;
            }
        }

        private string GetText(string key, string defaultValue)
        {
            // Falls back to defaultValue both when no localization service is present and when the
            // service returns null.
            return _localizationService?.GetText(key, defaultValue) ?? defaultValue;
        }

        /// <summary>
        /// These four commands are plain RelayCommands with no permission check, unlike the move
        /// and stop commands.
        /// </summary>
        public ICommand PreviewCurveCommand { get; }
        public ICommand ApplyLowSpeedPresetCommand { get; }
        public ICommand ApplyMediumSpeedPresetCommand { get; }
        public ICommand ApplyHighSpeedPresetCommand { get; }

        /// <summary>
        /// These defaults apply until EnsureInitialized copies values from the axis item. Each
        /// setter clamps the value and reruns PreviewCurve only when SetProperty reports a change.
        /// </summary>
        private double _startVelocity = 5.0;
        public double StartVelocity
        {
            get => _startVelocity;
            set
            {
                // Negative start velocities are stored as 0.
                if (SetProperty(ref _startVelocity, Math.Max(0, value)))
                    PreviewCurve();
            }
        }

        private double _maxVelocity = 100.0;
        public double MaxVelocity
        {
            get => _maxVelocity;
            set
            {
                // Values below 0.1, including 0 and negatives, are stored as 0.1.
                if (SetProperty(ref _maxVelocity, Math.Max(0.1, value)))
                    PreviewCurve();
            }
        }

        private double _acceleration = 0.01;
        public double Acceleration
        {
            get => _acceleration;
            set
            {
                // The 0.001 floor keeps the ramp time (velocity change divided by acceleration)
                // finite. With the default 0.01 and a 95 mm/s change, the trapezoid ramp alone
                // would take 9500 s.
                if (SetProperty(ref _acceleration, Math.Max(0.001, value)))
                    PreviewCurve();
            }
        }

        private double _deceleration = 0.01;
        public double Deceleration
        {
            get => _deceleration;
            set
            {
                // Same 0.001 floor as Acceleration.
                if (SetProperty(ref _deceleration, Math.Max(0.001, value)))
                    PreviewCurve();
            }
        }

        private double _targetPosition = 100.0;
        public double TargetPosition
        {
            get => _targetPosition;
            set
            {
                // Not clamped: a target below CurrentPosition gives a negative direction in
                // PreviewCurve.
                if (SetProperty(ref _targetPosition, value))
                    PreviewCurve();
            }
        }

        private double _currentPosition;
        public double CurrentPosition
        {
            get => _currentPosition;
            // Changing CurrentPosition does not rerun the preview. Code that moves it relies on a
            // following TargetPosition change or calls PreviewCurve itself.
            set => SetProperty(ref _currentPosition, value);
        }

        /// <summary>
        /// Every VelocityProfileType value, for a selector bound to ProfileType.
        /// </summary>
        public Array ProfileTypes => Enum.GetValues(typeof(VelocityProfileType));

        private VelocityProfileType _profileType = VelocityProfileType.Trapezoid;
        public VelocityProfileType ProfileType
        {
            get => _profileType;
            set
            {
                // The three mode flags are computed from ProfileType, so they are announced here.
                // Any value other than Trapezoid and SCurve counts as transition-time mode.
                if (SetProperty(ref _profileType, value))
                {
                    OnPropertyChanged(nameof(IsTrapezoidMode));
                    OnPropertyChanged(nameof(IsSCurveMode));
                    OnPropertyChanged(nameof(IsTransitionTimeMode));
                    PreviewCurve();
                }
            }
        }

        private double _maxJerk = 10000.0;
        public double MaxJerk
        {
            get => _maxJerk;
            set
            {
                // MaxJerk and TransitionTimeMs are floored at 1. TransitionTimeMs is in
                // milliseconds and is divided by 1000 where it is used.
                if (SetProperty(ref _maxJerk, Math.Max(1, value)))
                    PreviewCurve();
            }
        }

        private double _transitionTimeMs = 100.0;
        public double TransitionTimeMs
        {
            get => _transitionTimeMs;
            set
            {
                if (SetProperty(ref _transitionTimeMs, Math.Max(1, value)))
                    PreviewCurve();
            }
        }

        public bool IsTrapezoidMode => ProfileType == VelocityProfileType.Trapezoid;
        public bool IsSCurveMode => ProfileType == VelocityProfileType.SCurve;
        public bool IsTransitionTimeMode => !IsTrapezoidMode && !IsSCurveMode;

        /// <summary>
        /// The Estimated values are written only by PreviewCurve: distances in mm and times in
        /// seconds, all zero when the target equals the current position.
        /// </summary>
        private double _estimatedDistance;
        public double EstimatedDistance
        {
            get => _estimatedDistance;
            private set => SetProperty(ref _estimatedDistance, value);
        }

        private double _estimatedTotalTime;
        public double EstimatedTotalTime
        {
            get => _estimatedTotalTime;
            private set => SetProperty(ref _estimatedTotalTime, value);
        }

        private double _estimatedAccDistance;
        public double EstimatedAccDistance
        {
            get => _estimatedAccDistance;
            private set => SetProperty(ref _estimatedAccDistance, value);
        }

        private double _estimatedCruiseDistance;
        public double EstimatedCruiseDistance
        {
            get => _estimatedCruiseDistance;
            private set => SetProperty(ref _estimatedCruiseDistance, value);
        }

        private double _estimatedDecDistance;
        public double EstimatedDecDistance
        {
            get => _estimatedDecDistance;
            private set => SetProperty(ref _estimatedDecDistance, value);
        }

        private double _estimatedAccTime;
        public double EstimatedAccTime
        {
            get => _estimatedAccTime;
            private set => SetProperty(ref _estimatedAccTime, value);
        }

        private double _estimatedCruiseTime;
        public double EstimatedCruiseTime
        {
            get => _estimatedCruiseTime;
            private set => SetProperty(ref _estimatedCruiseTime, value);
        }

        private double _estimatedDecTime;
        public double EstimatedDecTime
        {
            get => _estimatedDecTime;
            private set => SetProperty(ref _estimatedDecTime, value);
        }

        private bool _showAcceleration = true;
        public bool ShowAcceleration
        {
            get => _showAcceleration;
            set
            {
                // Each curve flag updates only its own series' visibility; it does not change
                // ShowAllCurves.
                if (SetProperty(ref _showAcceleration, value))
                    UpdatePlotVisibility();
            }
        }

        private bool _showVelocity = true;
        public bool ShowVelocity
        {
            get => _showVelocity;
            set
            {
                if (SetProperty(ref _showVelocity, value))
                    UpdatePlotVisibility();
            }
        }

        private bool _showPosition = true;
        public bool ShowPosition
        {
            get => _showPosition;
            set
            {
                if (SetProperty(ref _showPosition, value))
                    UpdatePlotVisibility();
            }
        }

        private bool _showAllCurves = true;
        public bool ShowAllCurves
        {
            get => _showAllCurves;
            set
            {
                if (SetProperty(ref _showAllCurves, value))
                {
                    // Backing fields are written directly so that the three flag setters don't
                    // each call UpdatePlotVisibility. The change events are raised by hand and the
                    // plot is updated once.
                    _showAcceleration = value;
                    _showVelocity = value;
                    _showPosition = value;
                    OnPropertyChanged(nameof(ShowAcceleration));
                    OnPropertyChanged(nameof(ShowVelocity));
                    OnPropertyChanged(nameof(ShowPosition));
                    UpdatePlotVisibility();
                }
            }
        }

        /// <summary>
        /// Replaced by RefreshTheme, which raises PropertyChanged so the view binds to the new
        /// model.
        /// </summary>
        public PlotModel PlotModel { get; private set; }

        /// <summary>
        /// Parallel sample lists: index i in each holds the time, acceleration, velocity and
        /// position of one sample. They are refilled together by the preview code and read by
        /// UpdatePlot, which assumes they have equal lengths.
        /// </summary>
        private List<double> _timePoints = [];
        private List<double> _accelValues = [];
        private List<double> _velocityValues = [];
        private List<double> _positionValues = [];

        public AxisParamDebugViewModel(
            ILogService logger,
            IMotionAxis axis,
            IEventAggregator eventAggregator,
            AxisItemViewModel? axisItem = null,
            ILocalizationService? localizationService = null,
            IMotionTrajectoryPreview? trajectoryPreviewService = null,
            ISecurityService? securityService = null,
            ISecurityAuditService? auditService = null,
            Prism.Dialogs.IDialogService? messageDialogService = null)
            : base(securityService, eventAggregator, auditService, messageDialogService)
        {
            // logger and axis are stored without a null check. Only trajectoryPreviewService,
            // though optional in the signature, is enforced.
            _logger = logger;
            _axis = axis;
            _axisItem = axisItem;
            _localizationService = localizationService;
            _trajectoryPreviewService = trajectoryPreviewService ?? throw new ArgumentNullException(nameof(trajectoryPreviewService));
            // The plot is built with empty series; no preview is computed until EnsureInitialized
            // runs.
            PlotModel = CreatePlotModel();

            PreviewCurveCommand = new RelayCommand(PreviewCurve);
            ApplyLowSpeedPresetCommand = new RelayCommand(ApplyLowSpeedPreset);
            ApplyMediumSpeedPresetCommand = new RelayCommand(ApplyMediumSpeedPreset);
            ApplyHighSpeedPresetCommand = new RelayCommand(ApplyHighSpeedPreset);
        }

        public void EnsureInitialized()
        {
            // Runs once per instance. Later calls are ignored, so axis item values changed
            // afterwards are not re-read here.
            if (_isInitialized)
            {
                return;
            }

            if (_axisItem != null)
            {
                // Backing fields are set directly, bypassing the setters' clamps and their
                // PreviewCurve calls, so the preview is computed once at the end. Non-positive
                // values fall back to defaults; acceleration and deceleration fall back to 0.001,
                // not to the 0.01 field defaults.
                _startVelocity = _axisItem.StartingVelocity > 0 ? _axisItem.StartingVelocity : 5.0;
                _maxVelocity = _axisItem.MaxVelocityMmPerSec > 0 ? _axisItem.MaxVelocityMmPerSec : 100.0;
                _acceleration = _axisItem.AccelerationMmPerSec2 > 0 ? _axisItem.AccelerationMmPerSec2 : 0.001;
                _deceleration = _axisItem.DecelerationMmPerSec2 > 0 ? _axisItem.DecelerationMmPerSec2 : 0.001;
                // ProfileType is taken as is, with no fallback.
                _profileType = _axisItem.ProfileType;
                _maxJerk = _axisItem.MaxJerk > 0 ? _axisItem.MaxJerk : 10000.0;
                _transitionTimeMs = _axisItem.TransitionTimeMs > 0 ? _axisItem.TransitionTimeMs : 100.0;

                // Raised by hand because the setters were bypassed.
                OnPropertyChanged(nameof(StartVelocity));
                OnPropertyChanged(nameof(MaxVelocity));
                OnPropertyChanged(nameof(Acceleration));
                OnPropertyChanged(nameof(Deceleration));
                OnPropertyChanged(nameof(ProfileType));
                OnPropertyChanged(nameof(MaxJerk));
                OnPropertyChanged(nameof(TransitionTimeMs));
                OnPropertyChanged(nameof(IsTrapezoidMode));
                OnPropertyChanged(nameof(IsSCurveMode));
                OnPropertyChanged(nameof(IsTransitionTimeMode));
            }

            // Without an axis item the position is 0 and the initial defaults remain.
            CurrentPosition = _axisItem?.PositionMm ?? 0;
            PreviewCurve();
            _isInitialized = true;
        }

        public void UpdateCurrentPosition()
        {
            if (_axisItem != null)
            {
                // The target is set to the current position. When the target changes, its setter
                // reruns PreviewCurve with zero distance. The explicit notification below is
                // raised even when the value did not change.
                CurrentPosition = _axisItem.PositionMm;
                TargetPosition = CurrentPosition;
                OnPropertyChanged(nameof(TargetPosition));
            }
        }

        private void PreviewCurve()
        {
            var startPos = CurrentPosition;
            var targetPos = TargetPosition;
            // direction is +1 or -1 here. Distance and all phase values are positive magnitudes,
            // and direction is applied only to positions.
            var distance = Math.Abs(targetPos - startPos);
            var direction = Math.Sign(targetPos - startPos);

            // Abs keeps distance from being negative, so this branch is the equal-position case:
            // one sample at t = 0 holding the start position, with all estimates zero.
            if (distance <= 0)
            {
                EstimatedDistance = 0;
                EstimatedTotalTime = 0;
                EstimatedAccDistance = 0;
                EstimatedCruiseDistance = 0;
                EstimatedDecDistance = 0;
                EstimatedAccTime = 0;
                EstimatedCruiseTime = 0;
                EstimatedDecTime = 0;
                _timePoints.Clear();
                _accelValues.Clear();
                _velocityValues.Clear();
                _positionValues.Clear();
                _timePoints.Add(0);
                _accelValues.Add(0);
                _velocityValues.Add(0);
                _positionValues.Add(startPos);
                UpdatePlot();
                return;
            }

            // The S-curve plan comes from the preview service, and its curve data replaces the
            // local computation. The method returns before the trapezoid math.
            if (IsSCurveMode)
            {
                var plan = _trajectoryPreviewService.PlanSCurve(
                    distance,
                    _startVelocity,
                    0,
                    _maxVelocity,
                    _acceleration,
                    _deceleration,
                    _maxJerk,
                    0.02);
                EstimatedDistance = plan.PlannedDistanceMm;
                EstimatedTotalTime = plan.CurveData.TotalTime;
                EstimatedAccDistance = plan.AccelerationDistanceMm;
                EstimatedCruiseDistance = plan.CruiseDistanceMm;
                EstimatedDecDistance = plan.DecelerationDistanceMm;
                EstimatedAccTime = plan.AccelerationTimeSec;
                EstimatedCruiseTime = plan.CruiseTimeSec;
                EstimatedDecTime = plan.DecelerationTimeSec;
                ApplyCurveData(startPos, direction, plan.CurveData);
                UpdatePlot();
                return;
            }

            // Trapezoid and transition-time modes share the calculation below; they differ only in
            // the acceleration and deceleration values.
            var effectiveAcceleration = GetEffectiveAcceleration();
            var effectiveDeceleration = GetEffectiveDeceleration();
            // The peak is at least the start velocity, so tAcc is never negative. With start 10
            // and max 5, the peak is 10 and tAcc is 0.
            var effectiveMaxVelocity = Math.Max(_startVelocity, _maxVelocity);

            // Example with start 5, max 100, a = d = 1000 and a 100 mm move: tAcc = 95 / 1000 =
            // 0.095 s, and sAcc = 0.475 + 4.5125 = 4.9875 mm.
            var tAcc = effectiveAcceleration > 0 ? (effectiveMaxVelocity - _startVelocity) / effectiveAcceleration : 0;
            var sAcc = _startVelocity * tAcc + 0.5 * effectiveAcceleration * tAcc * tAcc;

            // Deceleration runs from the peak down to 0, not to the start velocity. In the example
            // above, tDec = 100 / 1000 = 0.1 s and sDec = 5 mm.
            var tDec = effectiveDeceleration > 0 ? effectiveMaxVelocity / effectiveDeceleration : 0;
            var sDec = 0.5 * effectiveDeceleration * tDec * tDec;

            // In the example, sCruise = 100 − 4.9875 − 5 = 90.0125 mm, so the ramps fit and the
            // triangular branch is skipped.
            var sCruise = distance - sAcc - sDec;
            // When ramping up and down does not fit into the distance, the peak velocity is
            // lowered so that sAcc + sDec equals the distance and the profile becomes triangular.
            // Example: with start 5, a = d = 1000 and a distance of 5 mm,
            // vp² = (2·1e6·5 + 1000·25) / 2000 = 5012.5, so vp ≈ 70.8 mm/s.
            if (sCruise <= 0 && distance > 0)
            {
                // Reduced peak velocity for short-distance motion
                var vp2 = (2 * effectiveAcceleration * effectiveDeceleration * distance + effectiveDeceleration * _startVelocity * _startVelocity) / (effectiveAcceleration + effectiveDeceleration);
                if (vp2 >= 0)
                {
                    // Kept at the start velocity or above, so the acceleration time stays >= 0 even
                    // when the distance is too short to stop from the start velocity.
                    effectiveMaxVelocity = Math.Max(_startVelocity, Math.Sqrt(vp2));
                    // Phase times and distances are recomputed from the lowered peak, and the
                    // cruise phase is dropped.
                    tAcc = effectiveAcceleration > 0 ? (effectiveMaxVelocity - _startVelocity) / effectiveAcceleration : 0;
                    tDec = effectiveDeceleration > 0 ? effectiveMaxVelocity / effectiveDeceleration : 0;
                    sAcc = _startVelocity * tAcc + 0.5 * effectiveAcceleration * tAcc * tAcc;
                    sDec = 0.5 * effectiveDeceleration * tDec * tDec;
                    sCruise = 0;
                }
            }

            // In the example, tCruise = 90.0125 / 100 ≈ 0.9001 s, so tTotal ≈ 0.095 + 0.9001 + 0.1
            // = 1.0951 s.
            var tCruise = effectiveMaxVelocity > 0 ? Math.Max(0, sCruise) / effectiveMaxVelocity : 0;
            var tTotal = tAcc + tCruise + tDec;

            // Here EstimatedDistance is the requested distance, while the S-curve path reports the
            // plan's own distance.
            EstimatedDistance = distance;
            EstimatedTotalTime = tTotal;
            EstimatedAccDistance = sAcc;
            EstimatedCruiseDistance = Math.Max(0, sCruise);
            EstimatedDecDistance = sDec;
            EstimatedAccTime = tAcc;
            EstimatedCruiseTime = tCruise;
            EstimatedDecTime = tDec;

            // Only reached in non-S-curve modes, since the S-curve path returned above.
            GenerateCurveData(startPos, direction, distance, tAcc, tDec, sAcc, sCruise, tTotal, effectiveAcceleration, effectiveDeceleration, effectiveMaxVelocity);
            UpdatePlot();
        }

        private double GetEffectiveAcceleration()
        {
            // In S-curve mode the acceleration is capped by sqrt(jerk · max velocity) and floored
            // at 1. The defaults, jerk 10000 and velocity 100, give a cap of 1000, and the 0.01
            // default acceleration is raised to 1.0.
            if (IsSCurveMode)
            {
                return Math.Max(1.0, Math.Min(_acceleration, Math.Sqrt(Math.Max(1.0, _maxJerk) * Math.Max(0.001, _maxVelocity))));
            }

            // In transition-time mode the acceleration is what covers the start-to-max change in
            // TransitionTimeMs, floored at 1. Example: (100 − 5) / 0.1 s = 950 mm/s².
            if (IsTransitionTimeMode)
            {
                return Math.Max(1.0, (_maxVelocity - _startVelocity) / Math.Max(0.001, _transitionTimeMs / 1000.0));
            }

            // Trapezoid mode uses the stored acceleration unchanged.
            return _acceleration;
        }

        private double GetEffectiveDeceleration()
        {
            // Transition-time deceleration brings the full max velocity to 0 in the same time: 100
            // / 0.1 s = 1000 mm/s². No S-curve adjustment is made for deceleration.
            if (IsTransitionTimeMode)
            {
                return Math.Max(1.0, _maxVelocity / Math.Max(0.001, _transitionTimeMs / 1000.0));
            }

            return _deceleration;
        }

        /// <summary>
        /// Copies a planned curve into the sample lists. The plan's positions are distances from
        /// the start, so they are multiplied by direction and offset by startPos. The other three
        /// arrays are indexed up to TimePoints.Count and must be at least that long.
        /// </summary>
        private void ApplyCurveData(double startPos, double direction, MotionCurveData curveData)
        {
            _timePoints.Clear();
            _accelValues.Clear();
            _velocityValues.Clear();
            _positionValues.Clear();

            for (var i = 0; i < curveData.TimePoints.Count; i++)
            {
                _timePoints.Add(curveData.TimePoints[i]);
                _accelValues.Add(curveData.Accelerations[i]);
                _velocityValues.Add(curveData.Velocities[i]);
                _positionValues.Add(startPos + direction * curveData.Positions[i]);
            }
        }

        /// <summary>
        /// Samples the trapezoid or triangular profile computed by PreviewCurve at a fixed step,
        /// choosing the phase for each time from tAcc and the cruise time.
        /// </summary>
        private void GenerateCurveData(double startPos, double direction, double distance,
            double tAcc, double tDec, double sAcc, double sCruise, double tTotal,
            double effectiveAcceleration, double effectiveDeceleration, double effectiveMaxVelocity)
        {
            _timePoints.Clear();
            _accelValues.Clear();
            _velocityValues.Clear();
            _positionValues.Clear();

            const double timeStep = 0.02;
            // Produces steps + 1 samples, with the last time clamped to tTotal. For tTotal ≈
            // 1.0951 s, steps = ceil(54.76) = 55, giving 56 samples that end at 1.0951 s instead
            // of 1.10 s. The minimum of 2 keeps at least three samples for very short moves.
            var steps = Math.Max(2, (int)Math.Ceiling(tTotal / timeStep));
            // Computed from the same inputs as PreviewCurve's tCruise, so the phase boundaries
            // match the estimates.
            var cruiseTime = effectiveMaxVelocity > 0 ? Math.Max(0, sCruise) / effectiveMaxVelocity : 0;

            for (var i = 0; i <= steps; i++)
            {
                var t = Math.Min(i * timeStep, tTotal);
                _timePoints.Add(t);

                double accel;
                double velocity;
                double position;

                // Phase boundaries are half-open: a sample exactly at tAcc falls into cruise, or
                // into deceleration when there is no cruise.
                if (t < tAcc)
                {
                    // In S-curve mode the acceleration follows a quarter sine over the phase, and
                    // velocity and position use that instantaneous value. Otherwise the
                    // acceleration is constant.
                    accel = IsSCurveMode
                        ? effectiveAcceleration * Math.Sin(((tAcc <= 0 ? 1 : t / tAcc) * Math.PI / 2))
                        : effectiveAcceleration;
                    velocity = _startVelocity + accel * t;
                    position = startPos + direction * (_startVelocity * t + 0.5 * accel * t * t);
                }
                else if (t < tAcc + cruiseTime)
                {
                    var tCruise = t - tAcc;
                    accel = 0;
                    velocity = effectiveMaxVelocity;
                    // Position continues from the end of acceleration at the constant peak
                    // velocity.
                    position = startPos + direction * (sAcc + effectiveMaxVelocity * tCruise);
                }
                else
                {
                    var tDecElapsed = t - tAcc - cruiseTime;
                    accel = IsSCurveMode
                        ? -effectiveDeceleration * Math.Sin(((tDec <= 0 ? 1 : tDecElapsed / tDec) * Math.PI / 2))
                        : -effectiveDeceleration;
                    // Floored at 0. At t = tTotal the elapsed deceleration time equals tDec, so
                    // the velocity is peak − d·tDec = 0.
                    velocity = Math.Max(0, effectiveMaxVelocity + accel * tDecElapsed);
                    // Distance covered since deceleration began. Adding sAcc + sCruise gives the
                    // full-distance position at tTotal.
                    var s = effectiveMaxVelocity * tDecElapsed - 0.5 * effectiveDeceleration * tDecElapsed * tDecElapsed;
                    position = startPos + direction * (sAcc + sCruise + s);
                }

                _accelValues.Add(accel);
                _velocityValues.Add(velocity);
                _positionValues.Add(position);
            }
        }

        /// <summary>
        /// Builds the chart with theme colors read from application resources. The series are added
        /// in the order acceleration, velocity, position, and UpdatePlot and UpdatePlotVisibility
        /// address them as index 0, 1 and 2.
        /// </summary>
        private PlotModel CreatePlotModel()
        {
            var borderNormal = GetThemeOxyColor("Brush.Border.Normal", OxyColor.FromRgb(120, 130, 145));
            var textPrimary = GetThemeOxyColor("Brush.Text.Primary", OxyColors.White);
            var textSecondary = GetThemeOxyColor("Brush.Text.Secondary", OxyColor.FromRgb(180, 180, 180));
            var textDisabled = GetThemeOxyColor("Brush.Text.Disabled", OxyColor.FromRgb(150, 160, 170));
            // The card background and grid lines keep their theme RGB but get fixed alpha values
            // (48, 72 and 40 out of 255), so they stay faint over any theme.
            var backgroundCardInner = WithAlpha(GetThemeOxyColor("Brush.Bg.CardInner", OxyColor.FromRgb(37, 44, 58)), 48);
            var stateDanger = GetThemeOxyColor("Brush.State.Danger", OxyColor.FromRgb(255, 100, 100));
            var accent = GetThemeOxyColor("Brush.Accent", OxyColor.FromRgb(100, 180, 255));
            var stateSuccess = GetThemeOxyColor("Brush.State.Success", OxyColor.FromRgb(100, 220, 100));
            var majorGridLine = WithAlpha(borderNormal, 72);
            var minorGridLine = WithAlpha(textDisabled, 40);

            // The background is transparent so the hosting control shows around the plot area.
            var model = new PlotModel
            {
                Title = GetText("Motion.AxisParamDebug.PlotTitle", "运动曲线"),
                TitleColor = textPrimary,
                PlotAreaBorderColor = borderNormal,
                TextColor = textPrimary,
                Background = OxyColors.Transparent,
                PlotAreaBackground = backgroundCardInner,
            };
            model.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Bottom,
                Title = GetText("Motion.AxisParamDebug.TimeAxisTitle", "时间 (s)"),
                TitleColor = textSecondary,
                AxislineColor = borderNormal,
                TicklineColor = borderNormal,
                TextColor = textSecondary,
                MajorGridlineStyle = LineStyle.Solid,
                MajorGridlineColor = majorGridLine,
                MinorGridlineStyle = LineStyle.Dash,
                MinorGridlineColor = minorGridLine,
            });
            model.Axes.Add(new LinearAxis
            {
                Position = AxisPosition.Left,
                Title = GetText("Motion.AxisParamDebug.ValueAxisTitle", "值"),
                TitleColor = textSecondary,
                AxislineColor = borderNormal,
                TicklineColor = borderNormal,
                TextColor = textSecondary,
                MajorGridlineStyle = LineStyle.Solid,
                MajorGridlineColor = majorGridLine,
                MinorGridlineStyle = LineStyle.Dash,
                MinorGridlineColor = minorGridLine,
            });
            // The tracker format strings use OxyPlot's LineSeries placeholders, where {2} is the X
            // (time) value and {4} the Y value.
            model.Series.Add(new LineSeries
            {
                Title = GetText("Motion.AxisParamDebug.AccelerationCurve", "加速度 (mm/s²)"),
                Color = stateDanger,
                StrokeThickness = 2,
                TrackerFormatString = GetText("Motion.AxisParamDebug.AccelerationTrackerFormat", "时间: {2:F3}s\n加速度: {4:F0}"),
            });
            model.Series.Add(new LineSeries
            {
                Title = GetText("Motion.AxisParamDebug.VelocityCurve", "速度 (mm/s)"),
                Color = accent,
                StrokeThickness = 2,
                TrackerFormatString = GetText("Motion.AxisParamDebug.VelocityTrackerFormat", "时间: {2:F3}s\n速度: {4:F1}"),
            });
            model.Series.Add(new LineSeries
            {
                Title = GetText("Motion.AxisParamDebug.PositionCurve", "位置 (mm)"),
                Color = stateSuccess,
                StrokeThickness = 2,
                TrackerFormatString = GetText("Motion.AxisParamDebug.PositionTrackerFormat", "时间: {2:F3}s\n位置: {4:F2}"),
            });
            return model;
        }

        /// <summary>
        /// Only SolidColorBrush resources are converted. A missing key, a different brush type, or
        /// no running Application returns the fallback.
        /// </summary>
        private static OxyColor GetThemeOxyColor(string resourceKey, OxyColor fallback)
        {
            if (Application.Current?.TryFindResource(resourceKey) is SolidColorBrush brush)
            {
                return OxyColor.FromArgb(brush.Color.A, brush.Color.R, brush.Color.G, brush.Color.B);
            }

            return fallback;
        }

        /// <summary>
        /// Keeps the RGB and replaces the alpha; for example, 48 gives about 19% opacity.
        /// </summary>
        private static OxyColor WithAlpha(OxyColor color, byte alpha)
            => OxyColor.FromArgb(alpha, color.R, color.G, color.B);

        private void UpdatePlot()
        {
            // Nothing to draw before the first preview; every preview path leaves at least one
            // sample.
            if (_timePoints.Count == 0) return;

            var model = PlotModel;
            // The three series are identified by position, so the series order from
            // CreatePlotModel must be kept.
            if (model.Series.Count >= 3)
            {
                var accelSeries = model.Series[0] as LineSeries;
                var velocitySeries = model.Series[1] as LineSeries;
                var positionSeries = model.Series[2] as LineSeries;

                if (accelSeries != null)
                {
                    accelSeries.Points.Clear();
                    for (var i = 0; i < _timePoints.Count; i++)
                        accelSeries.Points.Add(new DataPoint(_timePoints[i], _accelValues[i]));
                }

                if (velocitySeries != null)
                {
                    velocitySeries.Points.Clear();
                    for (var i = 0; i < _timePoints.Count; i++)
                        velocitySeries.Points.Add(new DataPoint(_timePoints[i], _velocityValues[i]));
                }

                if (positionSeries != null)
                {
                    positionSeries.Points.Clear();
                    for (var i = 0; i < _timePoints.Count; i++)
                        positionSeries.Points.Add(new DataPoint(_timePoints[i], _positionValues[i]));
                }
            }

            // true makes OxyPlot re-read the series points, not only repaint.
            model.InvalidatePlot(true);
        }

        private void UpdatePlotVisibility()
        {
            if (PlotModel.Series.Count >= 3)
            {
                // A curve is shown when its own flag is set. ShowAllCurves sets all three flags.
                PlotModel.Series[0].IsVisible = _showAcceleration;
                PlotModel.Series[1].IsVisible = _showVelocity;
                PlotModel.Series[2].IsVisible = _showPosition;
            }

            PlotModel.InvalidatePlot(true);
        }

        /// <summary>
        /// A move needs an axis item, no move in flight, and an enabled axis.
        /// </summary>
        private bool CanExecuteMove() => _axisItem != null && !_isMoveBusy && _axis.IsEnabled;

        /// <summary>
        /// Stop is allowed whenever an axis item exists, including during a move.
        /// </summary>
        private bool CanStopMove() => _axisItem != null;

        /// <summary>
        /// 0 means idle and 1 means running. The flag is swapped with Interlocked so a second
        /// invocation returns while the first is still awaited.
        /// </summary>
        private int _isCommandBusy_ExecuteMove;
        private AsyncPermissionCommand? _executeMoveCommand;
        /// <summary>
        /// Created lazily on first read, with the Motion.Move permission and CanExecuteMove. It
        /// passes CancellationToken.None, so a move started here is never cancelled through the
        /// token.
        /// </summary>
        public ICommand ExecuteMoveCommand =>
            _executeMoveCommand ??= new AsyncPermissionCommand(
                _securityService,
                "Motion.Move",
                () => ExecuteCommand_ExecuteMove(CancellationToken.None),
                () => CanExecuteMove());

        private async Task ExecuteCommand_ExecuteMove(CancellationToken ct = default)
        {
            // Only the caller that flips 0 to 1 proceeds; a concurrent call returns without
            // running or auditing.
            if (Interlocked.CompareExchange(ref _isCommandBusy_ExecuteMove, 1, 0) != 0) return;

            // The audit entry assumes success and is switched to failure only if ExecuteMoveAsync
            // throws. The username is empty when there is no security service or no current user.
            var entry = new SecurityAuditEntry
            {
                Action = "Motion.Move",
                Username = _securityService?.CurrentUser?.Username ?? string.Empty,
                Result = AuditResult.Success
            };
            try
            {
                // ConfigureAwait(true) resumes on the captured context, so the finally block runs
                // there as well.
                await ExecuteMoveAsync(ct).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                entry.Result = AuditResult.Failure;
                entry.Detail = ex.Message;
                throw;
            }
            finally
            {
                // The busy flag is cleared before logging. Audit errors are swallowed so they
                // can't replace the original exception.
                Interlocked.Exchange(ref _isCommandBusy_ExecuteMove, 0);
                try { _audit?.Log(entry); } catch { }
            }
        }

        /// <summary>
        /// This flag is separate from the move command's flag, so a stop can run while a move is
        /// still in progress.
        /// </summary>
        private int _isCommandBusy_StopMove;
        private AsyncPermissionCommand? _stopMoveCommand;
        /// <summary>
        /// Same lazy pattern as ExecuteMoveCommand, with the Motion.EStop permission and
        /// CanStopMove.
        /// </summary>
        public ICommand StopMoveCommand =>
            _stopMoveCommand ??= new AsyncPermissionCommand(
                _securityService,
                "Motion.EStop",
                () => ExecuteCommand_StopMove(CancellationToken.None),
                () => CanStopMove());

        private async Task ExecuteCommand_StopMove(CancellationToken ct = default)
        {
            // Mirrors ExecuteCommand_ExecuteMove: a re-entry guard, an audit entry marked failed
            // on exception, and the flag reset and audit logged in finally.
            if (Interlocked.CompareExchange(ref _isCommandBusy_StopMove, 1, 0) != 0) return;

            var entry = new SecurityAuditEntry
            {
                Action = "Motion.EStop",
                Username = _securityService?.CurrentUser?.Username ?? string.Empty,
                Result = AuditResult.Success
            };
            try
            {
                await StopMoveAsync(ct).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                entry.Result = AuditResult.Failure;
                entry.Detail = ex.Message;
                throw;
            }
            finally
            {
                Interlocked.Exchange(ref _isCommandBusy_StopMove, 0);
                try { _audit?.Log(entry); } catch { }
            }
        }

        /// <summary>
        /// _isInitialized gates EnsureInitialized. _isMoveBusy is set for the whole of
        /// ExecuteMoveAsync and read by CanExecuteMove.
        /// </summary>
        private bool _isInitialized;
        private bool _isMoveBusy;

        private void ApplyLowSpeedPreset()
        {
            // Each assignment goes through its setter, so a preset reruns PreviewCurve once per
            // changed value. MaxVelocity is set before StartVelocity.
            MaxVelocity = 20;
            Acceleration = 0.01;
            Deceleration = 0.01;
            StartVelocity = 2;
        }

        private void ApplyMediumSpeedPreset()
        {
            // Same pattern as the low preset, with 50 mm/s and start velocity 5.
            MaxVelocity = 50;
            Acceleration = 0.01;
            Deceleration = 0.01;
            StartVelocity = 5;
        }

        private void ApplyHighSpeedPreset()
        {
            // Same pattern, with 100 mm/s and start velocity 10.
            MaxVelocity = 100;
            Acceleration = 0.01;
            Deceleration = 0.01;
            StartVelocity = 10;
        }

        public void RefreshTheme()
        {
            // Rebuilds the chart with the current theme colors. The new model starts with empty
            // series that are all visible, so the points and visibility flags are reapplied from
            // the stored samples.
            PlotModel = CreatePlotModel();
            OnPropertyChanged(nameof(PlotModel));
            UpdatePlot();
            UpdatePlotVisibility();
        }
    }
}
