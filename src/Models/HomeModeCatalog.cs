using SDM.UI.Foundation.Localization;

namespace Plugin.Platform.Motion.Models;

/// <summary>
/// 回零模式与回零方向的下拉选项（平台映射值，非协议值）。
/// </summary>
public static class HomeModeCatalog
{
    public sealed record HomeModeOption(int Value, string DisplayName)
    {
        public override string ToString() => DisplayName;
    }

    public sealed record HomeDirectionOption(int Value, string DisplayName)
    {
        public override string ToString() => DisplayName;
    }

    private static readonly (int Value, string Key, string Fallback)[] Modes =
    {
        (0, "Motion.HomeMode.Origin", "原点信号"),
        (1, "Motion.HomeMode.OriginIndex", "原点 + Z 相"),
        (2, "Motion.HomeMode.Limit", "限位信号"),
        (3, "Motion.HomeMode.LimitIndex", "限位 + Z 相"),
        (4, "Motion.HomeMode.Index", "仅 Z 相"),
        (5, "Motion.HomeMode.OriginReverse", "原点反找"),
        (6, "Motion.HomeMode.OriginTwice", "原点二次回零"),
    };

    /// <summary>
    /// The known modes, followed by the axis's current mode when it is not one of them, so a bound
    /// drop-down can always show the mode the axis holds.
    /// </summary>
    public static IReadOnlyList<HomeModeOption> GetModeOptions(int currentMode)
    {
        var options = Modes.Select(mode => new HomeModeOption(mode.Value, Loc.T(mode.Key, mode.Fallback))).ToList();
        if (options.All(option => option.Value != currentMode))
        {
            options.Add(new HomeModeOption(
                currentMode,
                string.Format(Loc.T("Motion.HomeMode.OtherFormat", "模式 {0}"), currentMode)));
        }

        return options;
    }

    /// <summary>0 homes towards the negative side, 1 towards the positive side.</summary>
    public static IReadOnlyList<HomeDirectionOption> GetDirectionOptions() => new[]
    {
        new HomeDirectionOption(0, Loc.T("Motion.HomeDirection.Negative", "负方向")),
        new HomeDirectionOption(1, Loc.T("Motion.HomeDirection.Positive", "正方向")),
    };
}
