// Stands in for the SDM host platform's motion runtime (not available here): one in-process
// simulated driver stands behind every card type; cards, axes and IO are built from the saved
// card configuration and hold their state in memory.
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Prism.Events;
using SDM.Core.Cfg;
using SDM.Core.Cfg.Options;
using SDM.Core.Enums;
using SDM.Core.Hardware;
using SDM.Equipment.Abstractions;
using SDM.Motion.Abstractions;
using SDM.Motion.Enums;
using SDM.Motion.Models;
using SDM.Motion.Runtime.Domain.Events;
using SDM.Motion.Runtime.Services;
using SDM.Motion.Runtime.Simulation;
using SDM.Plugin.SDK.Registration;
using SDM.Variable.Abstractions;

namespace SDM.Motion.Runtime.Composition
{
    public static class MotionRuntimeServiceCollectionExtensions
    {
        public static IServiceCollection AddMotionRuntime(this IServiceCollection services)
        {
            services.AddSingleton<MotionCardManager>();
            services.AddSingleton<HardwareHandleTable>();
            services.AddSingletonAlias<IHardwareHandleTable, HardwareHandleTable>();
            services.AddSingleton<IEndpointDirectory, EndpointDirectory>();
            services.AddSingleton<SimulatedMotionRuntime>();
            services.AddSingletonAlias<IMotionCardCfg, SimulatedMotionRuntime>();
            services.AddSingletonAlias<IMotionCfgReload, SimulatedMotionRuntime>();
            services.AddSingletonAlias<IMotionRuntimeService, SimulatedMotionRuntime>();
            services.AddSingleton<MotionRtIntegration>();
            services.AddSingletonAlias<IMotionRtIntegration, MotionRtIntegration>();
            services.AddSingleton<IIoVariableBindingLifecycle, IoVariableBindingLifecycle>();
            services.AddSingleton<ICommandSafetyBypass, CommandSafetyBypass>();
            services.AddSingleton<IMotionAxisCoordinator, MotionAxisCoordinator>();
            services.AddSingleton<IMotionTrajectoryPreview, TrajectoryPreview>();
            return services;
        }
    }
}

namespace SDM.Motion.Runtime.Simulation
{
    /// <summary>A card type the simulated driver answers for, with its default capacity.</summary>
    public sealed record SimulatedCardType(
        string CardType, string Brand, string DisplayName, bool IsNetwork, int Axes, int Di, int Do, int Ad, int Da)
    {
        public static readonly IReadOnlyList<SimulatedCardType> All =
        [
            new("TcpSimulate", "TcpSimulate", "TcpSimulate", true, 8, 32, 32, 4, 4),
            new("LeiSai", "LeiSai", "LeiSai DMC", false, 8, 16, 16, 2, 2),
            new("LeiSai_ECAT", "LeiSai", "LeiSai EtherCAT", false, 16, 32, 32, 4, 4),
            new("ZMotion", "ZMotion", "ZMotion", true, 8, 24, 12, 2, 2),
            new("GoogolTech", "GoogolTech", "GoogolTech", false, 8, 16, 16, 2, 2),
            new("AdlinkDask", "Adlink", "Adlink DASK", false, 0, 32, 32, 8, 2),
        ];

        public static SimulatedCardType? Find(string? cardType)
            => All.FirstOrDefault(t => string.Equals(t.CardType, cardType, StringComparison.OrdinalIgnoreCase));
    }

    public sealed class SimulatedMotionCard : IMotionCard
    {
        /// <summary>A network card whose IP host is empty cannot be reached.</summary>
        public const int HostNotFound = 11001;

        /// <summary>No driver answers for the card type.</summary>
        public const int DriverMissing = 1;

        private readonly MotionCardOptions _options;
        private readonly SimulatedCardType? _type;
        private readonly bool[] _digitalOutputs;
        private readonly double[] _analogOutputs;

        public SimulatedMotionCard(MotionCardOptions options)
        {
            _options = options;
            _type = SimulatedCardType.Find(options.CardType);
            _digitalOutputs = new bool[options.Do.Count];
            _analogOutputs = new double[options.Ao.Count];
            Axes = options.Axis.Select((axis, i) => new SimulatedAxis(
                string.IsNullOrEmpty(axis.Key) ? HardwareResourceKeys.Axis(options.CardId, i) : axis.Key,
                axis.Name, options.CardId, i, Copy(axis))).ToArray();
            DigitalInputs = options.Di.Select((c, i) => new SimulatedDigitalPoint(this, c, i, isOutput: false)).ToArray();
            DigitalOutputs = options.Do.Select((c, i) => new SimulatedDigitalPoint(this, c, i, isOutput: true)).ToArray();
            AnalogInputs = options.Ai.Select((c, i) => new SimulatedAnalogPoint(this, c, i, isOutput: false)).ToArray();
            AnalogOutputs = options.Ao.Select((c, i) => new SimulatedAnalogPoint(this, c, i, isOutput: true)).ToArray();
        }

        public int CardId => _options.CardId;
        public string CardType => _options.CardType;
        public string Name => _options.Name;
        public bool IsInitialized { get; private set; }
        public int AxisCount => _type?.Axes ?? 0;
        public int DiCount => _type?.Di ?? 0;
        public int DoCount => _type?.Do ?? 0;
        public int AdCount => _type?.Ad ?? 0;
        public int DaCount => _type?.Da ?? 0;
        public IReadOnlyList<SimulatedAxis> Axes { get; }
        public IReadOnlyList<SimulatedDigitalPoint> DigitalInputs { get; }
        public IReadOnlyList<SimulatedDigitalPoint> DigitalOutputs { get; }
        public IReadOnlyList<SimulatedAnalogPoint> AnalogInputs { get; }
        public IReadOnlyList<SimulatedAnalogPoint> AnalogOutputs { get; }

        public int Initialize()
        {
            int code = _type == null ? DriverMissing
                : _type.IsNetwork && string.IsNullOrWhiteSpace(_options.IpAddress.Split(':')[0]) ? HostNotFound
                : 0;
            IsInitialized = code == 0;
            return code;
        }

        public int GetStatus() => IsInitialized ? 0 : Initialize();

        public void ApplyAxisParams(IReadOnlyList<AxisParam> axisParams)
        {
            for (int i = 0; i < Axes.Count && i < axisParams.Count; i++)
            {
                Axes[i].Parameters = Copy(axisParams[i]);
            }
        }

        internal bool ReadDigital(int index) => index < _digitalOutputs.Length && _digitalOutputs[index];

        internal bool WriteDigital(int index, bool value)
        {
            if (!IsInitialized || index >= _digitalOutputs.Length) return false;
            _digitalOutputs[index] = value;
            return true;
        }

        internal double ReadAnalog(int index) => index < _analogOutputs.Length ? _analogOutputs[index] : 0;

        /// <summary>A value outside the channel's range is refused.</summary>
        internal bool WriteAnalog(int index, double value, MotionAnalogChannelOptions channel)
        {
            if (!IsInitialized || index >= _analogOutputs.Length || value < channel.RangeMin || value > channel.RangeMax) return false;
            _analogOutputs[index] = value;
            return true;
        }

        /// <summary>The controller keeps its own copy of the parameters it was given.</summary>
        private static AxisParam Copy(AxisParam source)
            => JsonSerializer.Deserialize<AxisParam>(JsonSerializer.SerializeToUtf8Bytes(source))!;
    }

    /// <summary>A DI reads back the DO of the same card and index; a DO keeps the value written.</summary>
    public sealed class SimulatedDigitalPoint(SimulatedMotionCard card, MotionIoChannelOptions channel, int index, bool isOutput)
        : IDigitalOutput, IDigitalSignalDiagnostics
    {
        public string Key => channel.Key;
        public string Name => channel.Name;
        public int CardId => card.CardId;
        public int LocalIndex => index;
        public bool Read() => card.ReadDigital(index);
        public bool Set(bool value) => isOutput && card.WriteDigital(index, value);
        public bool ReadLevel() => Read() ^ (channel.Polarity == SignalPolarity.ActiveLow);
    }

    /// <summary>An AI reads back the AO of the same card and index; an AO keeps the value written.</summary>
    public sealed class SimulatedAnalogPoint(SimulatedMotionCard card, MotionAnalogChannelOptions channel, int index, bool isOutput)
        : IAnalogOutput
    {
        public string Key => channel.Key;
        public string Name => channel.Name;
        public int CardId => card.CardId;
        public int LocalIndex => index;
        public double Read() => card.ReadAnalog(index);
        public bool Set(double value) => isOutput && card.WriteAnalog(index, value, channel);
    }

    /// <summary>
    /// An axis that moves at its commanded velocity in real time: a move ends at its target, a jog
    /// runs until a stop. Moves need the axis enabled and free of alarm and emergency stop.
    /// </summary>
    public sealed class SimulatedAxis(string key, string name, int cardId, int localIndex, AxisParam parameters) : IMotionAxis
    {
        private readonly object _sync = new();
        private bool _enabled;
        private bool _homed;
        private bool _alarm;
        private bool _emergencyStop;
        private double _position;
        private double _velocity;
        private double? _target;
        private long _lastTick = Stopwatch.GetTimestamp();

        public string Key => key;
        public string Name => name;
        public int CardId => cardId;
        public int LocalIndex => localIndex;
        public AxisParam Parameters { get; internal set; } = parameters;
        public bool IsEnabled { get { lock (_sync) return _enabled; } }
        public bool IsHomed { get { lock (_sync) return _homed; } }
        public bool IsIdle { get { lock (_sync) return _velocity == 0; } }
        public double PositionMm { get { lock (_sync) return _position; } }

        public MotionStatus Status
        {
            get
            {
                lock (_sync)
                {
                    var status = MotionStatus.None;
                    if (_enabled) status |= MotionStatus.Enabled;
                    if (_velocity != 0) status |= MotionStatus.Moving;
                    else if (_enabled) status |= MotionStatus.InPosition;
                    if (_homed) status |= MotionStatus.Homed;
                    if (Math.Abs(_position) < 1e-6) status |= MotionStatus.HomeSignal;
                    if (_alarm) status |= MotionStatus.Alarm;
                    if (_emergencyStop) status |= MotionStatus.EmergencyStop;
                    return status;
                }
            }
        }

        public void Refresh()
        {
            lock (_sync) Advance();
        }

        public Task EnableAsync(CancellationToken ct = default)
        {
            lock (_sync) _enabled = true;
            return Task.CompletedTask;
        }

        public Task DisableAsync(CancellationToken ct = default)
        {
            lock (_sync)
            {
                Halt();
                _enabled = false;
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Travels to the home switch at position 0 with the home velocity; without a home velocity
        /// the switch is found at once.
        /// </summary>
        public async Task<bool> HomeAsync(MotionAxisHomeOptions options, CancellationToken ct = default)
        {
            if (options.VelocityMmPerSec > 0 && !await MoveToAsync(0, options.VelocityMmPerSec, ct)) return false;
            lock (_sync)
            {
                if (!CanMove()) return false;
                Halt();
                _position = 0;
                _homed = true;
                return true;
            }
        }

        public Task<bool> MoveAbsAsync(double positionMm, double? velocity = null, CancellationToken ct = default)
            => MoveToAsync(positionMm, velocity ?? Parameters.MaxVelocityMmPerSec, ct);

        public Task<bool> MoveRelAsync(double distanceMm, double? velocity = null, CancellationToken ct = default)
            => MoveToAsync(PositionMm + distanceMm, velocity ?? Parameters.MaxVelocityMmPerSec, ct);

        public Task<bool> JogAsync(double velocityMmPerSec, CancellationToken ct = default)
        {
            lock (_sync)
            {
                Advance();
                if (!CanMove() || velocityMmPerSec == 0) return Task.FromResult(false);
                _velocity = velocityMmPerSec;
                _target = null;
                return Task.FromResult(true);
            }
        }

        public Task StopAsync(CancellationToken ct = default)
        {
            lock (_sync) Halt();
            return Task.CompletedTask;
        }

        public Task<bool> SetPositionAsync(double positionMm, CancellationToken ct = default)
        {
            lock (_sync)
            {
                Advance();
                if (_velocity != 0) return Task.FromResult(false);
                _position = positionMm;
                return Task.FromResult(true);
            }
        }

        public Task<bool> ClearErrorAsync(CancellationToken ct = default)
        {
            lock (_sync)
            {
                _alarm = false;
                _emergencyStop = false;
            }

            return Task.FromResult(true);
        }

        /// <summary>Stops at once and latches the emergency stop until the error is cleared.</summary>
        public void EmergencyStop()
        {
            lock (_sync)
            {
                Halt();
                _emergencyStop = true;
            }
        }

        private async Task<bool> MoveToAsync(double target, double velocity, CancellationToken ct)
        {
            lock (_sync)
            {
                Advance();
                if (!CanMove() || velocity <= 0) return false;
                if (Parameters.EnableSoftLimit && (target > Parameters.SoftLimitPositiveMm || target < Parameters.SoftLimitNegativeMm))
                {
                    _alarm = true;
                    return false;
                }

                _target = target;
                _velocity = target >= _position ? velocity : -velocity;
                Advance();
            }

            try
            {
                while (true)
                {
                    lock (_sync)
                    {
                        Advance();
                        if (_velocity == 0) return _position == target;
                    }

                    await Task.Delay(10, ct);
                }
            }
            catch (OperationCanceledException)
            {
                lock (_sync) Halt();
                throw;
            }
        }

        private bool CanMove() => _enabled && !_alarm && !_emergencyStop;

        private void Halt()
        {
            Advance();
            _velocity = 0;
            _target = null;
        }

        private void Advance()
        {
            long now = Stopwatch.GetTimestamp();
            if (_velocity != 0)
            {
                double next = _position + _velocity * Stopwatch.GetElapsedTime(_lastTick, now).TotalSeconds;
                if (_target is double target && (_velocity > 0 ? next >= target : next <= target))
                {
                    next = target;
                    _velocity = 0;
                    _target = null;
                }

                _position = next;
            }

            _lastTick = now;
        }
    }

    /// <summary>The axes and IO of the running cards, in card order.</summary>
    public sealed class HardwareHandleTable : IHardwareHandleTable
    {
        public IReadOnlyList<IMotionAxis> Axes { get; private set; } = Array.Empty<IMotionAxis>();
        public IReadOnlyList<IDigitalInput> DigitalInputs { get; private set; } = Array.Empty<IDigitalInput>();
        public IReadOnlyList<IDigitalOutput> DigitalOutputs { get; private set; } = Array.Empty<IDigitalOutput>();
        public IReadOnlyList<IAnalogInput> AnalogInputs { get; private set; } = Array.Empty<IAnalogInput>();
        public IReadOnlyList<IAnalogOutput> AnalogOutputs { get; private set; } = Array.Empty<IAnalogOutput>();

        internal void Load(IReadOnlyList<SimulatedMotionCard> cards)
        {
            Axes = cards.SelectMany(c => c.Axes).ToArray();
            DigitalInputs = cards.SelectMany(c => c.DigitalInputs).ToArray();
            DigitalOutputs = cards.SelectMany(c => c.DigitalOutputs).ToArray();
            AnalogInputs = cards.SelectMany(c => c.AnalogInputs).ToArray();
            AnalogOutputs = cards.SelectMany(c => c.AnalogOutputs).ToArray();
        }
    }

    /// <summary>The card configuration kept as JSON through ICfgFile, and the running cards built from it.</summary>
    public sealed class SimulatedMotionRuntime(
        ICfgFile cfgFile,
        IEventAggregator events,
        MotionCardManager cardManager,
        HardwareHandleTable hardware,
        IMotionRuntimeText? text = null) : IMotionCardCfg, IMotionCfgReload, IMotionRuntimeService
    {
        private const string CfgName = "MotionConfig.json";

        public bool IsInitialized { get; private set; }
        public string? InitializationError { get; private set; }
        public int AxisCount => hardware.Axes.Count;

        public IReadOnlyList<string> GetSupportedCardTypes() => SimulatedCardType.All.Select(t => t.CardType).ToArray();

        public IReadOnlyList<MotionCardTypeDescriptor> GetCardTypeDescriptors() =>
            SimulatedCardType.All.Select(t => new MotionCardTypeDescriptor
            {
                CardType = t.CardType,
                Brand = t.Brand,
                DisplayName = t.DisplayName
            }).ToArray();

        public IReadOnlyList<MotionCardOptions> LoadCardDefinitions()
            => cfgFile.Load<MotionConfig>(CfgName, CfgScope.Global)?.Cards ?? new List<MotionCardOptions>();

        public IReadOnlyList<MotionCardOptions> CreateCardDefinitions(MotionConfig motionOptions) => motionOptions.Cards;

        public void SaveCardDefinitions(IEnumerable<MotionCardOptions> cards)
            => cfgFile.Save(CfgName, new MotionConfig { Cards = cards.ToList() }, CfgScope.Global);

        public async Task<MotionCardConnectionTestResult> TestConnectionAsync(MotionCardOptions card, CancellationToken cancellationToken)
        {
            var watch = Stopwatch.StartNew();
            var simulated = new SimulatedMotionCard(card);
            int code = await Task.Run(simulated.Initialize, cancellationToken).ConfigureAwait(false);
            return code != 0
                ? new MotionCardConnectionTestResult { Success = false, ErrorCode = code, ElapsedMilliseconds = watch.ElapsedMilliseconds }
                : new MotionCardConnectionTestResult
                {
                    Success = true,
                    ElapsedMilliseconds = watch.ElapsedMilliseconds,
                    AxisCount = simulated.AxisCount,
                    DiCount = simulated.DiCount,
                    DoCount = simulated.DoCount,
                    AdCount = simulated.AdCount,
                    DaCount = simulated.DaCount
                };
        }

        public MotionCardConnectionTestResult GetDriverDefaultCapacity(string cardType, int cardId, string? ipAddress)
            => SimulatedCardType.Find(cardType) is { } type
                ? new MotionCardConnectionTestResult
                {
                    Success = true, AxisCount = type.Axes, DiCount = type.Di, DoCount = type.Do, AdCount = type.Ad, DaCount = type.Da
                }
                : new MotionCardConnectionTestResult { Success = false, ErrorCode = SimulatedMotionCard.DriverMissing };

        public IMotionCard CreateActiveMotionCard()
            => CreateAllMotionCards().FirstOrDefault()
               ?? throw new InvalidOperationException(Text("Motion.Runtime.NoCardConfigured", "没有已保存的运动卡配置"));

        public IReadOnlyList<IMotionCard> CreateAllMotionCards()
            => LoadCardDefinitions().Select(options => new SimulatedMotionCard(options)).ToArray();

        public void ReloadFromCfg()
        {
            Rebuild();
            events.GetEvent<PubSubEvent<MotionRuntimeReloadedEvent>>().Publish(new MotionRuntimeReloadedEvent());
        }

        public void ReloadAxisParamsFromCfg()
        {
            var saved = LoadCardDefinitions();
            foreach (var card in cardManager.Cards)
            {
                if (saved.FirstOrDefault(options => options.CardId == card.CardId) is { } options)
                {
                    card.ApplyAxisParams(options.Axis);
                }
            }

            events.GetEvent<PubSubEvent<MotionRuntimeReloadedEvent>>().Publish(new MotionRuntimeReloadedEvent());
        }

        public Task InitializeAsync(CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            ReloadFromCfg();
            return Task.CompletedTask;
        }

        public async Task StopServiceAsync(CancellationToken ct)
        {
            foreach (var axis in hardware.Axes)
            {
                await axis.StopAsync(ct).ConfigureAwait(false);
            }

            IsInitialized = false;
        }

        /// <summary>Builds and initializes every saved card; the first failing card names the error.</summary>
        private void Rebuild()
        {
            var cards = LoadCardDefinitions().Select(options => new SimulatedMotionCard(options)).ToArray();
            string? error = null;
            foreach (var card in cards)
            {
                int code = card.Initialize();
                error ??= code == 0 ? null : string.Format(
                    Text("Motion.Runtime.CardInitFailedFormat", "运动卡 {0}（{1}，卡号 {2}）初始化失败，错误码: {3}"),
                    card.Name, card.CardType, card.CardId, code);
            }

            cardManager.Cards = cards;
            hardware.Load(cards);
            InitializationError = error;
            IsInitialized = error == null;
        }

        private string Text(string key, string fallback) => text?.Translate(key, fallback) ?? fallback;
    }

    /// <summary>One variable per axis (its position) and per IO channel (its value), under the motion prefix.</summary>
    public sealed class MotionRtIntegration(
        IHardwareHandleTable hardware,
        MotionCardManager cardManager,
        IEnumerable<IVariableEditor> variableEditors) : IMotionRtIntegration
    {
        private readonly List<string> _registered = new();

        public bool HasVariableEditor => variableEditors.Any();
        public string VariablePrefix => "Motion";

        /// <summary>The card types whose drivers are registered with the host.</summary>
        public IReadOnlyList<string> RegisteredDrivers { get; private set; } = Array.Empty<string>();

        public void RegisterVariables()
        {
            var editor = variableEditors.First();
            foreach (var (handle, read) in Variables())
            {
                string name = VariableName(handle);
                editor.AddVariable(name, read);
                _registered.Add(name);
            }
        }

        public void RemoveVariables()
        {
            var editor = variableEditors.FirstOrDefault();
            foreach (var name in _registered)
            {
                editor?.RemoveVariable(name);
            }

            _registered.Clear();
        }

        public void RegisterDrivers()
            => RegisteredDrivers = cardManager.Cards.OfType<SimulatedMotionCard>().Select(c => c.CardType).Distinct().ToArray();

        internal string VariableName(IHardwareHandle handle) => $"{VariablePrefix}.{handle.Key}";

        private IEnumerable<(IHardwareHandle, Func<object>)> Variables()
            => hardware.Axes.Select(h => ((IHardwareHandle)h, (Func<object>)(() => h.PositionMm)))
                .Concat(hardware.DigitalInputs.Select(h => ((IHardwareHandle)h, (Func<object>)(() => h.Read()))))
                .Concat(hardware.DigitalOutputs.Select(h => ((IHardwareHandle)h, (Func<object>)(() => h.Read()))))
                .Concat(hardware.AnalogInputs.Select(h => ((IHardwareHandle)h, (Func<object>)(() => h.Read()))))
                .Concat(hardware.AnalogOutputs.Select(h => ((IHardwareHandle)h, (Func<object>)(() => h.Read()))));
    }

    /// <summary>Binds each IO variable to its endpoint while the runtime runs.</summary>
    public sealed class IoVariableBindingLifecycle(
        IHardwareHandleTable hardware,
        MotionRtIntegration integration,
        IEnumerable<IVariableBindingEditor> bindingEditors) : IIoVariableBindingLifecycle
    {
        private readonly List<string> _bound = new();

        public void Start()
        {
            var editor = bindingEditors.First();
            foreach (IHardwareHandle handle in hardware.DigitalInputs.Cast<IHardwareHandle>()
                         .Concat(hardware.DigitalOutputs).Concat(hardware.AnalogInputs).Concat(hardware.AnalogOutputs))
            {
                string name = integration.VariableName(handle);
                editor.Bind(name, handle.Key);
                _bound.Add(name);
            }
        }

        public void Stop()
        {
            var editor = bindingEditors.First();
            foreach (var name in _bound)
            {
                editor.Unbind(name);
            }

            _bound.Clear();
        }
    }

    public sealed class CommandSafetyBypass : ICommandSafetyBypass
    {
        public bool IsBypassed { get; private set; }
        public string? OperatorName { get; private set; }
        public DateTime? Since { get; private set; }
        public event Action? Changed;

        public void Set(bool bypassed, string? operatorName = null)
        {
            IsBypassed = bypassed;
            OperatorName = bypassed ? operatorName : null;
            Since = bypassed ? DateTime.Now : null;
            Changed?.Invoke();
        }
    }

    public sealed class MotionAxisCoordinator(IHardwareHandleTable hardware) : IMotionAxisCoordinator
    {
        public async Task EnableAllAsync(CancellationToken ct)
        {
            foreach (var axis in hardware.Axes) await axis.EnableAsync(ct);
        }

        public async Task DisableAllAsync(CancellationToken ct)
        {
            foreach (var axis in hardware.Axes) await axis.DisableAsync(ct);
        }
    }

    /// <summary>
    /// A jerk-limited (S-curve) move: each ramp rises and falls at the jerk limit, with a constant
    /// part when the acceleration limit is reached; the peak velocity is lowered until both ramps
    /// fit into the distance.
    /// </summary>
    public sealed class TrajectoryPreview : IMotionTrajectoryPreview
    {
        public SCurveMotionPlan PlanSCurve(
            double distanceMm, double startVelocity, double endVelocity, double maxVelocity,
            double acceleration, double deceleration, double maxJerk, double sampleTimeSec)
        {
            double low = Math.Max(startVelocity, endVelocity);
            double Needed(double peak) => Ramp(startVelocity, peak, acceleration, maxJerk).Distance
                                          + Ramp(endVelocity, peak, deceleration, maxJerk).Distance;
            if (Needed(low) > distanceMm)
            {
                return new SCurveMotionPlan { IsFeasible = false };
            }

            double peak = Math.Max(low, maxVelocity);
            if (Needed(peak) > distanceMm)
            {
                double high = peak;
                peak = low;
                for (int i = 0; i < 60; i++)
                {
                    double mid = (peak + high) / 2;
                    if (Needed(mid) <= distanceMm) peak = mid; else high = mid;
                }
            }

            var up = Ramp(startVelocity, peak, acceleration, maxJerk);
            var down = Ramp(endVelocity, peak, deceleration, maxJerk);
            double cruiseDistance = Math.Max(0, distanceMm - up.Distance - down.Distance);
            double cruiseTime = peak > 0 ? cruiseDistance / peak : 0;
            (double Duration, double Jerk)[] segments =
            [
                (up.JerkTime, maxJerk), (up.ConstantTime, 0), (up.JerkTime, -maxJerk), (cruiseTime, 0),
                (down.JerkTime, -maxJerk), (down.ConstantTime, 0), (down.JerkTime, maxJerk)
            ];
            double total = segments.Sum(s => s.Duration);
            var times = new List<double>();
            var accelerations = new List<double>();
            var velocities = new List<double>();
            var positions = new List<double>();
            int steps = sampleTimeSec > 0 ? (int)Math.Ceiling(total / sampleTimeSec) : 0;
            for (int k = 0; k <= steps; k++)
            {
                double t = Math.Min(k * sampleTimeSec, total);
                double a = 0, v = startVelocity, s = 0, left = t;
                foreach (var (duration, jerk) in segments)
                {
                    double d = Math.Min(duration, left);
                    s += v * d + a * d * d / 2 + jerk * d * d * d / 6;
                    v += a * d + jerk * d * d / 2;
                    a += jerk * d;
                    left -= d;
                    if (left <= 0) break;
                }

                times.Add(t);
                accelerations.Add(a);
                velocities.Add(v);
                positions.Add(s);
            }

            return new SCurveMotionPlan
            {
                IsFeasible = true,
                PlannedDistanceMm = up.Distance + cruiseDistance + down.Distance,
                PeakVelocityMmPerSec = peak,
                PeakAccelerationMmPerSec2 = up.PeakAcceleration,
                PeakDecelerationMmPerSec2 = down.PeakAcceleration,
                AccelerationDistanceMm = up.Distance,
                CruiseDistanceMm = cruiseDistance,
                DecelerationDistanceMm = down.Distance,
                AccelerationTimeSec = up.Time,
                CruiseTimeSec = cruiseTime,
                DecelerationTimeSec = down.Time,
                CurveData = new MotionCurveData
                {
                    TotalTime = total, TimePoints = times, Accelerations = accelerations, Velocities = velocities, Positions = positions
                }
            };
        }

        /// <summary>A symmetric ramp between two velocities: its distance is the mean velocity times its time.</summary>
        private static (double Time, double Distance, double PeakAcceleration, double JerkTime, double ConstantTime) Ramp(
            double from, double to, double maxAcceleration, double maxJerk)
        {
            double dv = Math.Abs(to - from);
            if (dv <= 0 || maxAcceleration <= 0 || maxJerk <= 0) return (0, 0, 0, 0, 0);
            double peak = Math.Min(maxAcceleration, Math.Sqrt(maxJerk * dv));
            double jerkTime = peak / maxJerk;
            double constantTime = Math.Max(0, dv / peak - jerkTime);
            double time = 2 * jerkTime + constantTime;
            return (time, (from + to) / 2 * time, peak, jerkTime, constantTime);
        }
    }
}
