/*
 * Pairs a brand id with its display name for a drop-down; ToString returns the display name so a
 * plain list shows it.
 */
namespace Plugin.Platform.Motion.Wpf.ViewModels;

/// <summary>卡品牌下拉项：品牌 Id 与显示名。</summary>
public sealed class MotionCardBrandOption
{
    public MotionCardBrandOption(string brandId, string displayName)
    {
        BrandId = brandId;
        DisplayName = displayName;
    }

    public string BrandId { get; }

    public string DisplayName { get; }

    public override string ToString() => DisplayName;
}
