// Stands in for the SDM host platform (not available here): the motion contracts and models the
// plug-in calls; the simulated runtime behind them is in MotionRuntime.cs.
using SDM.Core.Cfg.Options;
using SDM.Motion.Enums;
using SDM.Motion.Models;

namespace SDM.Motion.Models
{
    public enum VelocityProfileType
    {
        Trapezoid,
        SCurve,
        TransitionTime
    }

    public class AxisParam
    {
        public int Index { get; set; }
        public string Name { get; set; } = string.Empty;
        public int Type { get; set; }
        public bool IsEnabled { get; set; }
        public double PulsePerMm { get; set; }
        public int PulseInputMode { get; set; }
        public int PulseOutputMode { get; set; }
        public double StartingVelocity { get; set; }
        public double MaxVelocityMmPerSec { get; set; }
        public double AccelerationMmPerSec2 { get; set; }
        public double DecelerationMmPerSec2 { get; set; }
        public VelocityProfileType ProfileType { get; set; }
        public double MaxJerk { get; set; }
        public double TransitionTimeMs { get; set; }
        public int HomeDirection { get; set; }
        public int HomeMode { get; set; }
        public double HomeVelocityMmPerSec { get; set; }
        public double HomeAccelerationMmPerSec2 { get; set; }
        public double HomeOffsetMm { get; set; }
        public int StopMode { get; set; }
        public bool HardLimitEnable { get; set; }
        public bool HardLimitLogic { get; set; }
        public double SoftLimitPositiveMm { get; set; }
        public double SoftLimitNegativeMm { get; set; }
        public bool EnableSoftLimit { get; set; }
        public bool AlarmEnable { get; set; }
        public bool AlarmLogic { get; set; }
        public bool EnableInPositionCheck { get; set; }
        public double InPositionWindowMm { get; set; }
        public int InPositionSettleMs { get; set; }
    }

    public sealed class MotionAxisHomeOptions
    {
        public int Mode { get; init; }
        public int Direction { get; init; }
        public double VelocityMmPerSec { get; init; }
        public double AccelerationMmPerSec2 { get; init; }
        public double DecelerationMmPerSec2 { get; init; }
        public double OffsetMm { get; init; }
    }

    /// <summary>Samples of a planned move; positions are relative to the start and unsigned.</summary>
    public sealed class MotionCurveData
    {
        public double TotalTime { get; init; }
        public IReadOnlyList<double> TimePoints { get; init; } = Array.Empty<double>();
        public IReadOnlyList<double> Accelerations { get; init; } = Array.Empty<double>();
        public IReadOnlyList<double> Velocities { get; init; } = Array.Empty<double>();
        public IReadOnlyList<double> Positions { get; init; } = Array.Empty<double>();
    }

    public sealed class SCurveMotionPlan
    {
        public bool IsFeasible { get; init; }
        public double PlannedDistanceMm { get; init; }
        public double PeakVelocityMmPerSec { get; init; }
        public double PeakAccelerationMmPerSec2 { get; init; }
        public double PeakDecelerationMmPerSec2 { get; init; }
        public double AccelerationDistanceMm { get; init; }
        public double CruiseDistanceMm { get; init; }
        public double DecelerationDistanceMm { get; init; }
        public double AccelerationTimeSec { get; init; }
        public double CruiseTimeSec { get; init; }
        public double DecelerationTimeSec { get; init; }
        public MotionCurveData CurveData { get; init; } = new();
    }
}

namespace SDM.Motion.Enums
{
    [Flags]
    public enum MotionStatus
    {
        None = 0,
        Enabled = 1,
        Moving = 2,
        InPosition = 4,
        Homed = 8,
        PositiveLimit = 16,
        NegativeLimit = 32,
        HomeSignal = 64,
        Alarm = 128,
        EmergencyStop = 256
    }
}

namespace SDM.Motion.Abstractions
{
    public interface IMotionRuntimeText
    {
        string Translate(string key, string fallback);
    }

    public interface IHardwareHandle
    {
        string Key { get; }

        string Name { get; }

        int CardId { get; }

        int LocalIndex { get; }
    }

    public interface IDigitalInput : IHardwareHandle
    {
        bool Read();
    }

    /// <summary>An output reads back the state it holds.</summary>
    public interface IDigitalOutput : IDigitalInput
    {
        bool Set(bool value);
    }

    public interface IAnalogInput : IHardwareHandle
    {
        double Read();
    }

    public interface IAnalogOutput : IAnalogInput
    {
        bool Set(double value);
    }

    /// <summary>The electrical level behind a logical digital state.</summary>
    public interface IDigitalSignalDiagnostics
    {
        bool ReadLevel();
    }

    public interface IMotionAxis : IHardwareHandle
    {
        AxisParam Parameters { get; }
        bool IsEnabled { get; }
        bool IsHomed { get; }
        bool IsIdle { get; }
        double PositionMm { get; }
        MotionStatus Status { get; }

        /// <summary>Reads the axis state from the controller.</summary>
        void Refresh();

        Task EnableAsync(CancellationToken ct = default);
        Task DisableAsync(CancellationToken ct = default);
        Task<bool> HomeAsync(MotionAxisHomeOptions options, CancellationToken ct = default);
        Task<bool> MoveAbsAsync(double positionMm, double? velocity = null, CancellationToken ct = default);
        Task<bool> MoveRelAsync(double distanceMm, double? velocity = null, CancellationToken ct = default);

        /// <summary>Starts a continuous move at the signed velocity until a stop.</summary>
        Task<bool> JogAsync(double velocityMmPerSec, CancellationToken ct = default);
        Task StopAsync(CancellationToken ct = default);
        Task<bool> SetPositionAsync(double positionMm, CancellationToken ct = default);
        Task<bool> ClearErrorAsync(CancellationToken ct = default);
    }

    public interface IHardwareHandleTable
    {
        IReadOnlyList<IMotionAxis> Axes { get; }
        IReadOnlyList<IDigitalInput> DigitalInputs { get; }
        IReadOnlyList<IDigitalOutput> DigitalOutputs { get; }
        IReadOnlyList<IAnalogInput> AnalogInputs { get; }
        IReadOnlyList<IAnalogOutput> AnalogOutputs { get; }
    }

    public interface IMotionCard
    {
        int CardId { get; }
        bool IsInitialized { get; }
        int AxisCount { get; }
        int DiCount { get; }
        int DoCount { get; }
        int AdCount { get; }
        int DaCount { get; }

        /// <summary>0 on success, else the driver's error code.</summary>
        int Initialize();

        /// <summary>0 while the card answers, else the driver's error code.</summary>
        int GetStatus();

        void ApplyAxisParams(IReadOnlyList<AxisParam> axisParams);
    }

    public sealed class MotionCardTypeDescriptor
    {
        public string CardType { get; init; } = string.Empty;
        public string Brand { get; init; } = string.Empty;
        public string DisplayName { get; init; } = string.Empty;
    }

    public sealed class MotionCardConnectionTestResult
    {
        public bool Success { get; init; }
        public long ElapsedMilliseconds { get; init; }
        public int? ErrorCode { get; init; }
        public int AxisCount { get; init; }
        public int DiCount { get; init; }
        public int DoCount { get; init; }
        public int AdCount { get; init; }
        public int DaCount { get; init; }
    }

    /// <summary>The card configuration of the motion runtime and its drivers.</summary>
    public interface IMotionCardCfg
    {
        IReadOnlyList<string> GetSupportedCardTypes();
        IReadOnlyList<MotionCardTypeDescriptor> GetCardTypeDescriptors();
        IReadOnlyList<MotionCardOptions> LoadCardDefinitions();
        IReadOnlyList<MotionCardOptions> CreateCardDefinitions(MotionConfig motionOptions);
        void SaveCardDefinitions(IEnumerable<MotionCardOptions> cards);
        Task<MotionCardConnectionTestResult> TestConnectionAsync(MotionCardOptions card, CancellationToken cancellationToken);
        MotionCardConnectionTestResult GetDriverDefaultCapacity(string cardType, int cardId, string? ipAddress);
        IMotionCard CreateActiveMotionCard();
        IReadOnlyList<IMotionCard> CreateAllMotionCards();
    }

    public interface IMotionCfgReload
    {
        /// <summary>Rebuilds cards, hardware table and endpoints from the saved configuration.</summary>
        void ReloadFromCfg();

        /// <summary>Reapplies the saved axis parameters to the running axes and announces the reload.</summary>
        void ReloadAxisParamsFromCfg();
    }

    public interface IMotionRuntimeService
    {
        bool IsInitialized { get; }
        string? InitializationError { get; }
        int AxisCount { get; }
        Task InitializeAsync(CancellationToken ct);
        Task StopServiceAsync(CancellationToken ct);
    }

    public interface IMotionRtIntegration
    {
        bool HasVariableEditor { get; }
        string VariablePrefix { get; }
        void RegisterVariables();
        void RemoveVariables();
        void RegisterDrivers();
    }

    public interface IIoVariableBindingLifecycle
    {
        void Start();
        void Stop();
    }

    public interface IMotionAxisCoordinator
    {
        Task EnableAllAsync(CancellationToken ct);
        Task DisableAllAsync(CancellationToken ct);
    }

    public interface IMotionTrajectoryPreview
    {
        SCurveMotionPlan PlanSCurve(
            double distanceMm,
            double startVelocity,
            double endVelocity,
            double maxVelocity,
            double acceleration,
            double deceleration,
            double maxJerk,
            double sampleTimeSec);
    }

    /// <summary>The temporary bypass of the command safety checks, held for this run only.</summary>
    public interface ICommandSafetyBypass
    {
        bool IsBypassed { get; }
        string? OperatorName { get; }
        DateTime? Since { get; }
        event Action? Changed;
        void Set(bool bypassed, string? operatorName = null);
    }
}

namespace SDM.Motion.Runtime.Domain.Events
{
    /// <summary>Published after the runtime was rebuilt from the saved configuration.</summary>
    public sealed class MotionRuntimeReloadedEvent;
}

namespace SDM.Motion.Runtime.Services
{
    using SDM.Motion.Abstractions;

    /// <summary>The cards the runtime is running.</summary>
    public sealed class MotionCardManager
    {
        public IReadOnlyList<IMotionCard> Cards { get; internal set; } = Array.Empty<IMotionCard>();
    }
}

namespace SDM.Variable.Abstractions
{
    public interface IVariableEditor
    {
        void RegisterPrefix(string prefix, string ownerId);
        void AddVariable(string name, Func<object> read);
        void RemoveVariable(string name);
    }

    public interface IVariableBindingEditor
    {
        void Bind(string variableName, string endpointKey);
        void Unbind(string variableName);
    }
}
