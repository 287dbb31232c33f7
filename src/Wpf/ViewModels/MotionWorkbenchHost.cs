/*
 * Gathers the services the motion workbench configuration view models depend on into one object
 * set by an object initializer. Required members must be supplied at construction. Nullable
 * members may be left null, so any code using them has to check first.
 */
using SDM.Core.Abstractions;
using SDM.Core.Cfg;
using SDM.UI.Foundation.Localization;
using SDM.Motion.Abstractions;
using SDM.Equipment.Abstractions;
using SDM.Equipment.Operation;
using Plugin.Platform.Motion.Services;
using SDM.Motion.Runtime.Services;
using Prism.Dialogs;
using Prism.Events;

namespace Plugin.Platform.Motion.Wpf.ViewModels;

/// <summary>
/// 运动工作台配置流程依赖的主机上下文（扩展包组合后传入 ViewModel）。
/// </summary>
public sealed class MotionWorkbenchHost
{
    public required ILogService Logger { get; init; }
    public required IHardwareHandleTable Hardware { get; init; }
    public IEndpointDirectory? Endpoints { get; init; }
    public required MotionCardCfgService CardCfg { get; init; }
    public required MotionCardManager CardService { get; init; }
    /// <summary>
    /// Toast has the same type as EventAggregator but is a separate, optional member, so it can be
    /// absent while EventAggregator is always set.
    /// </summary>
    public IEventAggregator? Toast { get; init; }
    public ILocalizationService? Localization { get; init; }
    public ICfgFile? CfgFile { get; init; }
    public ISafetySystem? Safety { get; init; }
    public ICommandSafetyBypass? CommandSafetyBypass { get; init; }
    /// <summary>
    /// The operation gate is required, so the workbench can always query it without a null check.
    /// </summary>
    public required IOperationGate OperationPolicy { get; init; }
    public required IEventAggregator EventAggregator { get; init; }
    public ISecurityService? Security { get; init; }
    public ISecurityAuditService? Audit { get; init; }
    public IDialogService? MessageDialog { get; init; }
}
