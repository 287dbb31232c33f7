/*
 * Editable view model for one motion card. Its engineering capacity (axis and DI/DO/AI/AO counts)
 * is the value saved to configuration, and the last connection test stores a separate hardware
 * report. Each capacity setter resizes its child collection and regenerates the resource keys. The
 * card id is built into every key, so changing it rebuilds all keys. Comparing capacity with the
 * report drives the mismatch flags and the guidance text, but a report never changes capacity
 * unless ApplyHardwareReportToEngineering is called.
 */
using System.Collections.ObjectModel;
using SDM.Core.Hardware;
using SDM.Motion.Models;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Mvvm;

namespace Plugin.Platform.Motion.Wpf.ViewModels;

/// <summary>板卡配置卡片：工程容量为真理源；<see cref="HasHardwareReport"/> 为最近连接测连得到的扫描/嗅探报告。</summary>
public sealed class CardCfgItem : ObservableObject
{
    /// <summary>
    /// Ordinal lookup of the short badge text for each known card type code; CardTypeShort falls
    /// back to the raw code when a type has no entry.
    /// </summary>
    private readonly static Dictionary<string, string> CardTypeShortMap = new(StringComparer.Ordinal)
    {
        ["LeiSai"] = "LS",
        ["LeiSai_ECAT"] = "LS-E",
        ["ZMotion"] = "ZM",
        ["GoogolTech"] = "GT",
        ["TcpSimulate"] = "TCP",
        ["AdlinkDask"] = "ADL",
    };

    public CardCfgItem()
    {
        // The collections are get-only, so they are created here once and only ever resized in
        // place; bindings keep the same instances.
        AxisParams = [];
        AxisKeys = [];
        DiChannels = [];
        DoChannels = [];
        AiChannels = [];
        AoChannels = [];
        // Runs after the field initializer, so Key matches the default CardId of 0 before CardId
        // is ever set.
        _key = HardwareResourceKeys.Card(0);
    }

    private string _key = string.Empty;
    public string Key { get => _key; private set => SetProperty(ref _key, value); }

    private string _name = string.Empty;
    public string Name { get => _name; set => SetProperty(ref _name, value); }

    /// <summary>
    /// Default type used by a new card; the field is written directly here, so no analog defaults
    /// or notifications run for it.
    /// </summary>
    private string _cardType = "TcpSimulate";
    public string CardType
    {
        get => _cardType;
        set
        {
            // Null or blank values are ignored, so the card type can never become empty through
            // this setter.
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            if (SetProperty(ref _cardType, value))
            {
                // Runs after the type is stored, because it reads CardType to decide whether
                // analog channels need default resolution.
                ApplyAnalogResolutionDefaults();
                OnPropertyChanged(nameof(CardTypeShort));
                OnPropertyChanged(nameof(IsNetworkCard));
                OnPropertyChanged(nameof(Summary));
            }
        }
    }

    private int _cardId;
    public int CardId
    {
        get => _cardId;
        set
        {
            // An unchanged id returns early, so keys are rebuilt only when the id really changes.
            if (!SetProperty(ref _cardId, value))
            {
                return;
            }

            // Key and every axis and IO key embed the card id, so all of them must be regenerated
            // together.
            Key = HardwareResourceKeys.Card(value);
            RebuildDerivedKeys();
            OnPropertyChanged(nameof(Summary));
        }
    }

    private string _ipHost = string.Empty;
    public string IpHost
    {
        get => _ipHost;
        set
        {
            if (SetProperty(ref _ipHost, value))
            {
                OnPropertyChanged(nameof(IpAddress));
            }
        }
    }

    private string _ipPort = string.Empty;
    public string IpPort
    {
        get => _ipPort;
        set
        {
            if (SetProperty(ref _ipPort, value))
            {
                OnPropertyChanged(nameof(IpAddress));
            }
        }
    }

    public string IpAddress
    {
        // With no port the host is returned alone; host "ctrl" with port "502" gives "ctrl:502".
        get => string.IsNullOrEmpty(_ipPort) ? _ipHost : $"{_ipHost}:{_ipPort}";
        set
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                // The backing fields are written directly, so all three notifications are raised
                // together after either branch.
                _ipHost = string.Empty;
                _ipPort = string.Empty;
            }
            else
            {
                var trimmed = value.Trim();
                var lastColon = trimmed.LastIndexOf(':');
                // Splits at the last colon only when the tail parses as an integer. "ctrl:502"
                // gives host "ctrl" and port "502". "ctrl:" and "ctrl:abc" are kept whole as the
                // host with an empty port.
                if (lastColon >= 0 && int.TryParse(trimmed[(lastColon + 1)..], out _))
                {
                    _ipHost = trimmed[..lastColon];
                    _ipPort = trimmed[(lastColon + 1)..];
                }
                else
                {
                    _ipHost = trimmed;
                    _ipPort = string.Empty;
                }
            }

            OnPropertyChanged(nameof(IpHost));
            OnPropertyChanged(nameof(IpPort));
            OnPropertyChanged(nameof(IpAddress));
        }
    }

    /// <summary>工程容量：轴数（真理源），改变时自动扩缩 AxisParams/AxisKeys。</summary>
    private int _axisCount;
    public int AxisCount
    {
        get => _axisCount;
        set
        {
            // The comparison is done by hand instead of with SetProperty, so the axis lists are
            // resized before AxisCount is announced. A value of zero or below empties both lists.
            if (_axisCount == value)
            {
                return;
            }

            _axisCount = value;
            ResizeAxisParams(value);
            OnPropertyChanged(nameof(AxisCount));
            OnPropertyChanged(nameof(Summary));
            NotifyCapacityDerived();
        }
    }

    private int _diCount;
    public int DiCount
    {
        get => _diCount;
        set
        {
            // The channel list is resized only after the new count is stored; DoCount, AdCount and
            // DaCount follow the same order with their own kind.
            if (SetProperty(ref _diCount, value))
            {
                ResizeIoChannels(DiChannels, value, "di");
                NotifyCapacityDerived();
            }
        }
    }

    private int _doCount;
    public int DoCount
    {
        get => _doCount;
        set
        {
            if (SetProperty(ref _doCount, value))
            {
                ResizeIoChannels(DoChannels, value, "do");
                NotifyCapacityDerived();
            }
        }
    }

    private int _adCount;
    public int AdCount
    {
        get => _adCount;
        set
        {
            if (SetProperty(ref _adCount, value))
            {
                ResizeIoChannels(AiChannels, value, "ai");
                NotifyCapacityDerived();
            }
        }
    }

    private int _daCount;
    public int DaCount
    {
        get => _daCount;
        set
        {
            if (SetProperty(ref _daCount, value))
            {
                ResizeIoChannels(AoChannels, value, "ao");
                NotifyCapacityDerived();
            }
        }
    }

    private bool _isConnected;
    public bool IsConnected
    {
        get => _isConnected;
        set
        {
            if (SetProperty(ref _isConnected, value))
            {
                // The localized status text depends only on this flag, so it is refreshed with it.
                OnPropertyChanged(nameof(ConnectionStatusText));
            }
        }
    }

    /// <summary>未持久化的新卡（内存草稿，用于「+新增」流程）。</summary>
    private bool _isDraft;
    public bool IsDraft
    {
        get => _isDraft;
        set
        {
            // A draft changes the editor title and makes GuidanceText show its draft message
            // first.
            if (SetProperty(ref _isDraft, value))
            {
                OnPropertyChanged(nameof(EditorModeTitle));
                OnPropertyChanged(nameof(GuidanceText));
            }
        }
    }

    /// <summary>测连是否已读过控制器硬件报告（非穷举扫描）。</summary>
    private bool _hasHardwareReport;
    /// <summary>
    /// Only SetHardwareReport sets this, and nothing in this class sets it back to false. While it
    /// is false, both capacity comparison flags stay false.
    /// </summary>
    public bool HasHardwareReport
    {
        get => _hasHardwareReport;
        private set
        {
            if (SetProperty(ref _hasHardwareReport, value))
            {
                NotifyCapacityDerived();
                OnPropertyChanged(nameof(HardwareReportText));
                OnPropertyChanged(nameof(GuidanceText));
            }
        }
    }

    /// <summary>
    /// The scanned counts come from the last hardware report and have no public setters; they
    /// change only through SetHardwareReport.
    /// </summary>
    private int _scannedAxisCount;
    public int ScannedAxisCount => _scannedAxisCount;

    private int _scannedDiCount;
    public int ScannedDiCount => _scannedDiCount;

    private int _scannedDoCount;
    public int ScannedDoCount => _scannedDoCount;

    private int _scannedAdCount;
    public int ScannedAdCount => _scannedAdCount;

    private int _scannedDaCount;
    public int ScannedDaCount => _scannedDaCount;

    /// <summary>工程容量是否与最近一次硬件报告不一致。</summary>
    public bool HasCapacityMismatch =>
        HasHardwareReport && (
            AxisCount != _scannedAxisCount ||
            DiCount != _scannedDiCount ||
            DoCount != _scannedDoCount ||
            AdCount != _scannedAdCount ||
            DaCount != _scannedDaCount);

    /// <summary>工程容量大于硬件报告 → 高概率越界（需用户下调或采用硬件容量）。</summary>
    public bool IsEngineeringOverHardware =>
        HasHardwareReport && (
            AxisCount > _scannedAxisCount ||
            DiCount > _scannedDiCount ||
            DoCount > _scannedDoCount ||
            AdCount > _scannedAdCount ||
            DaCount > _scannedDaCount);

    // ── 计算属性 ──

    public string ConnectionStatusText => IsConnected
        ? Loc.T("Motion.CardConfig.Connected", "已连接")
        : Loc.T("Motion.CardConfig.Disconnected", "未连接");

    /// <summary>
    /// An unknown type such as "Custom" is shown as "Custom" itself.
    /// </summary>
    public string CardTypeShort => string.IsNullOrEmpty(_cardType)
        ? string.Empty
        : CardTypeShortMap.TryGetValue(_cardType, out var s) ? s : _cardType;

    /// <summary>
    /// This is an exact, case-sensitive match on two type codes, unlike IsLeiSaiCardType, which
    /// ignores case.
    /// </summary>
    public bool IsNetworkCard => _cardType is "ZMotion" or "TcpSimulate";

    public string EditorModeTitle => IsDraft
        ? Loc.T("Motion.CardConfig.ModeAdd", "新增板卡")
        : Loc.T("Motion.CardConfig.ModeEdit", "编辑板卡");

    public string HardwareReportText => HasHardwareReport
        ? string.Format(
            Loc.T("Motion.CardConfig.HardwareReportFormat", "轴 {0} · DI {1} · DO {2} · AI {3} · AO {4}"),
            _scannedAxisCount, _scannedDiCount, _scannedDoCount, _scannedAdCount, _scannedDaCount)
        : Loc.T("Motion.CardConfig.HardwareReportEmpty", "尚未测连，无硬件报告");

    /// <summary>
    /// The checks run in priority order: draft, then capacity over hardware, then any mismatch,
    /// then the default. The over-hardware check comes before the mismatch check because any
    /// over-hardware case is also a mismatch.
    /// </summary>
    public string GuidanceText
    {
        get
        {
            if (IsDraft)
            {
                return Loc.T("Motion.CardConfig.GuidanceDraft", "新板卡：先选品牌/型号与工程容量，测连核对硬件后「保存配置」落盘。");
            }

            if (IsEngineeringOverHardware)
            {
                return Loc.T("Motion.CardConfig.GuidanceOverHardware", "工程容量大于硬件报告，保存后高号轴/IO 可能越界。请下调工程容量或采用硬件容量。");
            }

            if (HasCapacityMismatch)
            {
                return Loc.T("Motion.CardConfig.GuidanceMismatch", "工程容量与硬件报告不一致。可保留工程子集，或点「采用硬件容量」。");
            }

            return Loc.T("Motion.CardConfig.GuidanceEdit", "工程容量是配置真理源；测连只更新硬件报告，不会自动改工程值。");
        }
    }

    // ── 子项集合 ──

    public ObservableCollection<AxisParam> AxisParams { get; }

    /// <summary>轴 Key 数组。</summary>
    public ObservableCollection<string> AxisKeys { get; }

    public ObservableCollection<IoChannelCfg> DiChannels { get; }
    public ObservableCollection<IoChannelCfg> DoChannels { get; }
    public ObservableCollection<IoChannelCfg> AiChannels { get; }
    public ObservableCollection<IoChannelCfg> AoChannels { get; }

    /// <summary>摘要文本。</summary>
    public string Summary => string.Format(Loc.T("Motion.CardConfig.SummaryFormat", "{0} · 卡号{1} · {2}轴"), _cardType, _cardId, _axisCount);

    /// <summary>
    /// The fields are stored before HasHardwareReport is set, so its change notification reads the
    /// new counts. When a report already exists that setter does not fire, so the scanned values,
    /// the report text and the derived flags are announced here explicitly.
    /// </summary>
    public void SetHardwareReport(int axisCount, int diCount, int doCount, int adCount, int daCount)
    {
        _scannedAxisCount = axisCount;
        _scannedDiCount = diCount;
        _scannedDoCount = doCount;
        _scannedAdCount = adCount;
        _scannedDaCount = daCount;
        HasHardwareReport = true;
        OnPropertyChanged(nameof(ScannedAxisCount));
        OnPropertyChanged(nameof(ScannedDiCount));
        OnPropertyChanged(nameof(ScannedDoCount));
        OnPropertyChanged(nameof(ScannedAdCount));
        OnPropertyChanged(nameof(ScannedDaCount));
        OnPropertyChanged(nameof(HardwareReportText));
        NotifyCapacityDerived();
    }

    /// <summary>
    /// Without a report this does nothing. Otherwise it goes through the public setters, so
    /// collections resize, keys are generated and derived flags update as if the user had typed the
    /// values.
    /// </summary>
    public void ApplyHardwareReportToEngineering()
    {
        if (!HasHardwareReport)
        {
            return;
        }

        AxisCount = _scannedAxisCount;
        DiCount = _scannedDiCount;
        DoCount = _scannedDoCount;
        AdCount = _scannedAdCount;
        DaCount = _scannedDaCount;
    }

    /// <summary>
    /// Uses the same setter path as above but without checking for a report; the values are applied
    /// as given.
    /// </summary>
    public void ApplyEngineeringCapacity(int axisCount, int diCount, int doCount, int adCount, int daCount)
    {
        AxisCount = axisCount;
        DiCount = diCount;
        DoCount = doCount;
        AdCount = adCount;
        DaCount = daCount;
    }

    /// <summary>
    /// Both comparison flags and the guidance read engineering counts and scanned counts, so any
    /// change to either side must call this.
    /// </summary>
    private void NotifyCapacityDerived()
    {
        OnPropertyChanged(nameof(HasCapacityMismatch));
        OnPropertyChanged(nameof(IsEngineeringOverHardware));
        OnPropertyChanged(nameof(GuidanceText));
    }

    /// <summary>
    /// AxisKeys is kept the same length as AxisParams, trimmed and grown together from the end, so
    /// existing axes keep their settings. Growing from 2 to 4 adds "Axis2" and "Axis3" with Index 2
    /// and 3 and the default motion values.
    /// </summary>
    private void ResizeAxisParams(int targetCount)
    {
        while (AxisParams.Count > targetCount)
        {
            AxisParams.RemoveAt(AxisParams.Count - 1);
            AxisKeys.RemoveAt(AxisKeys.Count - 1);
        }
        while (AxisParams.Count < targetCount)
        {
            var i = AxisParams.Count;
            AxisParams.Add(new AxisParam
            {
                Index = i,
                Name = $"Axis{i}",
                PulsePerMm = 1000.0,
                AccelerationMmPerSec2 = 0.01,
                DecelerationMmPerSec2 = 0.01,
                HomeDirection = 0,
                HomeMode = 6,
            });
            AxisKeys.Add(HardwareResourceKeys.Axis(CardId, i));
        }
    }

    /// <summary>
    /// Channels are trimmed from the end and appended with index equal to the current count. Analog
    /// channels of the two LeiSai types get 16-bit resolution; all others get 0. The card type in
    /// effect at the moment of growth decides this.
    /// </summary>
    private void ResizeIoChannels(ObservableCollection<IoChannelCfg> channels, int targetCount, string kind)
    {
        while (channels.Count > targetCount)
        {
            channels.RemoveAt(channels.Count - 1);
        }
        while (channels.Count < targetCount)
        {
            var i = channels.Count;
            var isAnalog = IsLeiSaiCardType(CardType) && IsAnalogKind(kind);
            channels.Add(new IoChannelCfg(i)
            {
                Key = DeriveIoKey(kind, i),
                ResolutionBits = isAnalog ? 16 : 0,
            });
        }
    }

    /// <summary>
    /// Only channels still at 0 bits are raised to 16, so values the user set are kept. Switching
    /// away from these types leaves existing resolutions unchanged.
    /// </summary>
    private void ApplyAnalogResolutionDefaults()
    {
        if (!IsLeiSaiCardType(CardType))
        {
            return;
        }

        foreach (var channel in AiChannels.Concat(AoChannels).Where(channel => channel.ResolutionBits == 0))
        {
            channel.ResolutionBits = 16;
        }
    }

    /// <summary>
    /// Case-insensitive, so "leisai" also counts; this controls the analog resolution defaults.
    /// </summary>
    private static bool IsLeiSaiCardType(string cardType) =>
        cardType.Equals("LeiSai", StringComparison.OrdinalIgnoreCase)
        || cardType.Equals("LeiSai_ECAT", StringComparison.OrdinalIgnoreCase);

    private static bool IsAnalogKind(string kind) =>
        kind.Equals("ai", StringComparison.OrdinalIgnoreCase)
        || kind.Equals("ao", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only keys are regenerated; axis names and other channel settings are untouched.
    /// </summary>
    private void RebuildDerivedKeys()
    {
        for (var i = 0; i < AxisKeys.Count; i++)
        {
            AxisKeys[i] = HardwareResourceKeys.Axis(CardId, i);
        }

        RebuildIoKeys(DiChannels, "di");
        RebuildIoKeys(DoChannels, "do");
        RebuildIoKeys(AiChannels, "ai");
        RebuildIoKeys(AoChannels, "ao");
    }

    private void RebuildIoKeys(ObservableCollection<IoChannelCfg> channels, string kind)
    {
        for (var i = 0; i < channels.Count; i++)
        {
            // Channel keys are reassigned in place at each channel's list position, which matches
            // the index it was created with.
            channels[i].Key = DeriveIoKey(kind, i);
        }
    }

    /// <summary>
    /// Any kind other than the four lowercase literals throws; this class passes only "di", "do",
    /// "ai" and "ao".
    /// </summary>
    private string DeriveIoKey(string kind, int index) => kind switch
    {
        "di" => HardwareResourceKeys.Di(CardId, index),
        "do" => HardwareResourceKeys.Do(CardId, index),
        "ai" => HardwareResourceKeys.Ai(CardId, index),
        "ao" => HardwareResourceKeys.Ao(CardId, index),
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "未知 IO 种类。")
    };
}
