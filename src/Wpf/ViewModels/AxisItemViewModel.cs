/*
 * Holds the editable parameters and status flags of one motion axis for WPF binding. Each
 * [ObservableProperty] field gets a toolkit-generated public property that raises change
 * notification only when the value actually changes. The constructor fills the view model from an
 * AxisParam through AxisParamMapper. Whenever HomeMode changes, the home-mode option list is
 * rebuilt so the selectable modes always follow the current mode.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Plugin.Platform.Motion.Models;
using Plugin.Platform.Motion.Services;
using SDM.Motion.Models;
using SDM.UI.Foundation.Mvvm;
using SharedHomeModeCatalog = Plugin.Platform.Motion.Models.HomeModeCatalog;

namespace Plugin.Platform.Motion.Wpf.ViewModels;

/// <summary>单根轴的 UI 数据（可编辑）。</summary>
public sealed partial class AxisItemViewModel : SDM.UI.Foundation.Mvvm.ObservableObject
{
    /// <summary>
    /// Card number passed to the constructor, kept apart from the per-axis AxisParam data.
    /// </summary>
    [ObservableProperty]
    private int _cardId;

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private double _maxVelocityMmPerSec;

    [ObservableProperty]
    private double _accelerationMmPerSec2;

    [ObservableProperty]
    private bool _isEnabled;

    /// <summary>
    /// IsHomed through IsMoving are plain flags. Nothing in this class writes them after
    /// construction, so the code that owns this view model must set them.
    /// </summary>
    [ObservableProperty]
    private bool _isHomed;

    [ObservableProperty]
    private bool _isHomeSignal;

    [ObservableProperty]
    private bool _isAlarm;

    [ObservableProperty]
    private bool _isHardPositiveLimit;

    [ObservableProperty]
    private bool _isHardNegativeLimit;

    [ObservableProperty]
    private bool _isSoftPositiveLimit;

    [ObservableProperty]
    private bool _isSoftNegativeLimit;

    [ObservableProperty]
    private bool _isMoving;

    /// <summary>x_motor_type。</summary>
    [ObservableProperty]
    private int _type;

    /// <summary>x_motor_pulse。</summary>
    [ObservableProperty]
    private double _pulsePerMm;

    /// <summary>x_motor_pulse_mode：in 的 byte[0]。</summary>
    [ObservableProperty]
    private int _pulseInputMode;

    /// <summary>x_motor_pulse_mode：out 的 byte[1]。</summary>
    [ObservableProperty]
    private int _pulseOutputMode;

    /// <summary>x_motor_vels。</summary>
    [ObservableProperty]
    private double _startingVelocity;

    /// <summary>x_motor_dec。</summary>
    [ObservableProperty]
    private double _decelerationMmPerSec2;

    /// <summary>x_motor_profile。</summary>
    [ObservableProperty]
    private VelocityProfileType _profileType;

    /// <summary>x_motor_jerk。</summary>
    [ObservableProperty]
    private double _maxJerk;

    /// <summary>x_motor_tm。</summary>
    [ObservableProperty]
    private double _transitionTimeMs;

    /// <summary>x_home_direction。</summary>
    [ObservableProperty]
    private int _homeDirection;

    /// <summary>x_home_mode（平台映射值，非协议值）。</summary>
    [ObservableProperty]
    private int _homeMode;

    /// <summary>与当前 <see cref="HomeMode"/> 同步的可选项列表。</summary>
    [ObservableProperty]
    private IReadOnlyList<SharedHomeModeCatalog.HomeModeOption> _homeModeOptions =
        Array.Empty<SharedHomeModeCatalog.HomeModeOption>();

    /// <summary>x_home_vel。</summary>
    [ObservableProperty]
    private double _homeVelocityMmPerSec;

    /// <summary>x_home_accel。</summary>
    [ObservableProperty]
    private double _homeAccelerationMmPerSec2;

    /// <summary>x_home_pos。</summary>
    [ObservableProperty]
    private double _homeOffsetMm;

    /// <summary>x_start_state / x_pos_stop：0 min，1 max。</summary>
    [ObservableProperty]
    private int _stopMode;

    /// <summary>x_enable_hardLimit。</summary>
    [ObservableProperty]
    private bool _hardLimitEnable;

    /// <summary>x_pos_limit / x_neg_limit。</summary>
    [ObservableProperty]
    private bool _hardLimitLogic;

    /// <summary>x_enable_alarm。</summary>
    [ObservableProperty]
    private bool _alarmEnable;

    /// <summary>x_active_alarm。</summary>
    [ObservableProperty]
    private bool _alarmLogic;

    /// <summary>x_pos_slimit。</summary>
    [ObservableProperty]
    private double _softLimitPositiveMm;

    /// <summary>x_neg_slimit。</summary>
    [ObservableProperty]
    private double _softLimitNegativeMm;

    /// <summary>x_enable_slimit。</summary>
    [ObservableProperty]
    private bool _enableSoftLimit;

    /// <summary>x_enable_position_chk。</summary>
    [ObservableProperty]
    private bool _enableInPositionCheck;

    /// <summary>x_position_error（防抖窗口）。</summary>
    [ObservableProperty]
    private double _inPositionWindowMm;

    /// <summary>x_time_out_chk。</summary>
    [ObservableProperty]
    private int _inPositionSettleMs;

    /// <summary>x 轴编号（固定，不可编辑）。</summary>
    public int Index { get; }

    /// <summary>方向下拉选项。</summary>
    public IReadOnlyList<SharedHomeModeCatalog.HomeDirectionOption> HomeDirectionOptions { get; }

    /// <summary>当前位置（mm）。</summary>
    public double PositionMm
    {
        get => _positionMm;
        set => SetProperty(ref _positionMm, value, 0.0001);
    }

    /// <summary>
    /// Builds the view model from an AxisParam and the number of the card that owns the axis.
    /// </summary>
    public AxisItemViewModel(AxisParam axis, int cardId)
    {
        // Index has no setter, so it stays fixed after construction.
        Index = axis.Index;
        CardId = cardId;
        // The option list is built from axis.HomeMode before the mapper runs. Writing the backing
        // field directly skips the generated setter, so no change notification is raised here.
        _homeModeOptions = SharedHomeModeCatalog.GetModeOptions(axis.HomeMode);
        HomeDirectionOptions = SharedHomeModeCatalog.GetDirectionOptions();
        // Writes the field directly, so no PropertyChanged is raised for Name during construction.
        _name = axis.Name;
        // Runs last, so Index, CardId and the option lists are already in place when the mapper
        // copies the remaining parameters onto this instance.
        AxisParamMapper.ApplyParamToViewModel(axis, this);
    }

    /// <summary>强制刷新 IsEnabled 绑定。</summary>
    public void RefreshIsEnabled()
    {
        // The generated IsEnabled setter stays silent when the value is unchanged. Raising
        // PropertyChanged directly makes bindings re-read IsEnabled, for example after a control
        // reverted its own state.
        OnPropertyChanged(nameof(IsEnabled));
    }

    /// <summary>
    /// Private backing field for PositionMm, so outside this class it changes only through that
    /// setter.
    /// </summary>
    private double _positionMm;

    /// <summary>
    /// Toolkit hook that runs after HomeMode stores a new value, and only when the value differs
    /// from the old one.
    /// </summary>
    partial void OnHomeModeChanged(int value)
    {
        // Assigns through the property so the UI gets notified. For example, changing HomeMode
        // from 1 to 2 swaps in the options the catalog returns for mode 2.
        HomeModeOptions = SharedHomeModeCatalog.GetModeOptions(value);
    }
}
