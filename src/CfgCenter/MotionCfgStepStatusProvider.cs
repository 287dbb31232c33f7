/*
 * Reports whether the motion card-configuration and IO-monitor steps are set up. Each GetStatus
 * call reloads the card definitions from MotionCardCfgService, then counts the cards or their
 * digital channels; nothing is cached.
 */
using System.Collections.Generic;
using System.Linq;
using SDM.Plugin.SDK.CfgCenter;
using SDM.Plugin.SDK.Registration;
using Plugin.Platform.Motion.Services;

namespace Plugin.Platform.Motion.CfgCenter;

/// <summary>运动板卡配置步骤的状态提供者（运行时导航条 / 配置状态查询）。</summary>
[Singleton<ICfgStepStatusProvider>]
public sealed class MotionCfgStepStatusProvider : ICfgStepStatusProvider
{
    private readonly MotionCardCfgService _cardCfg;

    public IReadOnlyCollection<string> StepIds { get; } = new[]
    {
        "Motion.CardConfig",
        "Motion.IOMonitor",
    };

    public MotionCfgStepStatusProvider(MotionCardCfgService cardCfg)
    {
        _cardCfg = cardCfg;
    }

    public CfgStepStatusResult GetStatus(string stepId)
    {
        // Both steps share this one load, so a status always reflects the currently stored
        // definitions.
        var cards = _cardCfg.LoadCardDefinitions();
        // Any step id outside StepIds falls through to NotConfigured instead of throwing.
        return stepId switch
        {
            "Motion.CardConfig" => cards.Count > 0
                ? CfgStepStatusResult.Configured(stepId, cards.Count)
                : CfgStepStatusResult.NotConfigured(stepId),
            "Motion.IOMonitor" => IoStatus(cards),
            _ => CfgStepStatusResult.NotConfigured(stepId),
        };
    }

    private static CfgStepStatusResult IoStatus(IReadOnlyList<Plugin.Platform.Motion.Wpf.ViewModels.CardCfgItem> cards)
    {
        // Only DI and DO counts are summed, so analog channels alone leave this step not
        // configured; two cards with 8 DI and 8 DO each give 32.
        var total = cards.Sum(c => c.DiCount + c.DoCount);
        return total > 0
            ? CfgStepStatusResult.Configured("Motion.IOMonitor", total)
            : CfgStepStatusResult.NotConfigured("Motion.IOMonitor");
    }
}
