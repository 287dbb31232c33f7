/*
 * Holds the editable settings of one IO channel, digital or analog. Its index is fixed at
 * construction; the other properties raise change notifications.
 */
using SDM.UI.Foundation.Mvvm;

namespace Plugin.Platform.Motion.Wpf.ViewModels;

/// <summary>单个 IO 通道配置（DI/DO/AI/AO 通用）。</summary>
public sealed class IoChannelCfg : ObservableObject
{
    /// <summary>
    /// The channel index never changes after construction; CardCfgItem passes the list position.
    /// </summary>
    public IoChannelCfg(int channel)
    {
        Channel = channel;
    }

    public int Channel { get; }

    private string _key = string.Empty;
    /// <summary>
    /// CardCfgItem overwrites this key whenever the card id or channel list changes.
    /// </summary>
    public string Key
    {
        get => _key;
        set => SetProperty(ref _key, value);
    }

    private string _name = string.Empty;
    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    private string _description = string.Empty;
    public string Description
    {
        get => _description;
        set => SetProperty(ref _description, value);
    }

    /// <summary>
    /// New channels default to active-low.
    /// </summary>
    private bool _isActiveLow = true;
    public bool IsActiveLow
    {
        get => _isActiveLow;
        set => SetProperty(ref _isActiveLow, value);
    }

    /// <summary>
    /// A value of 0 means no resolution is set; CardCfgItem fills in 16 for analog channels of some
    /// card types.
    /// </summary>
    private int _resolutionBits;
    public int ResolutionBits
    {
        get => _resolutionBits;
        set => SetProperty(ref _resolutionBits, value);
    }

    private double _rangeMin;
    public double RangeMin
    {
        get => _rangeMin;
        set => SetProperty(ref _rangeMin, value);
    }

    /// <summary>
    /// Together with RangeMin and Unit, new channels default to a 0 to 10 range in V.
    /// </summary>
    private double _rangeMax = 10.0;
    public double RangeMax
    {
        get => _rangeMax;
        set => SetProperty(ref _rangeMax, value);
    }

    private string _unit = "V";
    public string Unit
    {
        get => _unit;
        set => SetProperty(ref _unit, value);
    }
}
