/*
 * Backs a WPF editor for motion card definitions: it loads cards from the host's card
 * configuration, copies each card's live runtime state into the edited items, and lets the user
 * add, delete, test, resize and save them. Cards is the shared working copy, and its
 * CollectionChanged handler attaches a PropertyChanged listener to each card. Those listeners keep
 * the axis totals, status text, command availability and brand/model pickers in step. A
 * configuration signature captured at load or save lets SaveAsync refuse to overwrite data changed
 * elsewhere, reloading instead. Each public command wraps a private action with a reentrancy flag
 * and an audit entry, and a runtime-reload event re-runs Reload on the dispatcher thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using Plugin.Platform.Motion.Services;
using Prism.Dialogs;
using Prism.Events;
using SDM.Core.Abstractions;
using SDM.Core.Events;
using SDM.Core.Security;
using SDM.Motion.Abstractions;
using SDM.Motion.Runtime.Domain.Events;
using SDM.Plugin.SDK.Registration;
using SDM.UI.Foundation.Dialogs;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Mvvm;
using MotionCardConnectionTestResult = Plugin.Platform.Motion.Services.MotionCardConnectionTestResult;

namespace Plugin.Platform.Motion.Wpf.ViewModels;

/// <summary>
/// 运动卡配置编辑器 ViewModel
/// </summary>
[Singleton]
public sealed class CardCfgEditorViewModel : SecuredObservableObject, IDisposable
{
    /// <summary>
    /// Supplies card configuration, the runtime card service, logging, toasts, dialogs and
    /// security. A null host makes the base constructor call throw ArgumentNullException before any
    /// field is set.
    /// </summary>
    private readonly MotionWorkbenchHost _host;
    /// <summary>
    /// Optional; when it is absent, the two reload methods only log a warning, so saving still
    /// writes definitions but the runtime is not rebuilt.
    /// </summary>
    private readonly IMotionCfgReload? _configurationReloadService;
    private readonly IEventAggregator? _eventBus;
    /// <summary>
    /// Captured in the constructor as the dispatcher of the creating thread;
    /// OnMotionRuntimeReloaded uses it to run Reload back on that thread.
    /// </summary>
    private readonly Dispatcher _dispatcher;
    /// <summary>
    /// Null when no event aggregator was passed in; Dispose releases it.
    /// </summary>
    private readonly IDisposable? _runtimeReloadSubscription;
    /// <summary>
    /// Read once at construction. AddCard's default type, the brand list and model filtering all
    /// work from this list.
    /// </summary>
    private readonly IReadOnlyList<CardTypeDescriptor> _allDescriptors;
    private CardCfgItem? _selectedCard;
    private int _totalCardCount;
    private int _totalAxisCount;
    /// <summary>
    /// Null means no result yet; it is reset to null when the selection changes and when a test
    /// starts.
    /// </summary>
    private bool? _connectionTestResult;
    private bool _isTesting;
    private bool _isLeftPaneCollapsed;
    private MotionCardBrandOption? _selectedBrand;
    /// <summary>
    /// While this is above zero, the SelectedBrand and SelectedModel setters and the CardType
    /// listener skip their cascading work. Because it is a counter, nested increments and
    /// decrements still balance.
    /// </summary>
    private int _brandModelSyncDepth;
    /// <summary>
    /// Built on the first read of Brands and cached for the lifetime of the view model.
    /// </summary>
    private IReadOnlyList<MotionCardBrandOption>? _brands;
    /// <summary>
    /// Backing list for CurrentModels. It is replaced whole rather than edited, so bindings refresh
    /// through the explicit CurrentModels change notification.
    /// </summary>
    private List<CardTypeDescriptor> _currentModels = new List<CardTypeDescriptor>();

    /// <summary>最近一次加载或保存时的配置签名，用于检测外部改写。</summary>
    private string _loadedCfgSignature = string.Empty;

    /// <summary>模拟网络卡的默认端点。</summary>
    private const string SimDefaultEndpoint = "127.0.0.1:15060";

    /// <summary>
    /// The null check on host sits inside the base call, so it runs before host.Security and the
    /// other host members are dereferenced.
    /// </summary>
    public CardCfgEditorViewModel(
        MotionWorkbenchHost host,
        IMotionCfgReload? configurationReloadService = null,
        IEventAggregator? eventBus = null)
        : base((host ?? throw new ArgumentNullException(nameof(host))).Security, host.EventAggregator, host.Audit, host.MessageDialog)
    {
        _host = host;
        _configurationReloadService = configurationReloadService;
        _eventBus = eventBus;
        _dispatcher = Dispatcher.CurrentDispatcher;
        // Queried once; every later brand and model lookup works on this snapshot.
        _allDescriptors = host.CardCfg.GetCardTypeDescriptors();

        // Cards and its handler must exist before LoadFromCfg adds cards, so that each loaded card
        // gets its PropertyChanged listener. The event subscription comes after the initial
        // snapshot and signature are in place.
        Cards = new ObservableCollection<CardCfgItem>();
        Cards.CollectionChanged += OnCardsCollectionChanged;

        // Fills Cards, selects the first card and records the signature that the first save
        // compares against.
        LoadFromCfg();

        // 订阅事件
        _runtimeReloadSubscription = _eventBus?.GetEvent<PubSubEvent<MotionRuntimeReloadedEvent>>()
            .Subscribe(OnMotionRuntimeReloaded);
    }

    /// <summary>
    /// 板卡配置命令 ---------------------------------------------------
    ///</summary>
    [PermissionCommand("Motion.CardConfig")]
    private void AddCard()
    {
        // Falls back to the TcpSimulate type string when no descriptor is registered.
        CardTypeDescriptor? first = _allDescriptors.FirstOrDefault();
        string defaultCardType = first?.CardType ?? "TcpSimulate";
        // The current count serves as both the new card's id and its name suffix. With three cards
        // in the list, the draft becomes Card3 with CardId 3.
        MotionCardConnectionTestResult defaults = _host.CardCfg.GetDriverDefaultCapacity(defaultCardType, Cards.Count, null);
        var newCard = new CardCfgItem
        {
            Name = $"Card{Cards.Count}",
            CardType = defaultCardType,
            CardId = Cards.Count,
            IsDraft = true
        };
        // A capacity the driver reports as zero or less falls back to 8 axes, 32 DI, 32 DO, 4 AI
        // or 4 AO. For example, a driver reporting 16 axes and 0 DI yields 16 axes and 32 DI.
        newCard.ApplyEngineeringCapacity(
            defaults.AxisCount > 0 ? defaults.AxisCount : 8,
            defaults.DiCount > 0 ? defaults.DiCount : 32,
            defaults.DoCount > 0 ? defaults.DoCount : 32,
            defaults.AdCount > 0 ? defaults.AdCount : 4,
            defaults.DaCount > 0 ? defaults.DaCount : 4);
        // Runs after CardType is set, because it only fills the endpoint for the simulated type.
        ApplyDefaultEndpointIfEmpty(newCard);
        // Adding the card triggers OnCardsCollectionChanged, which hooks its PropertyChanged and
        // refreshes the totals.
        Cards.Add(newCard);
        IsLeftPaneCollapsed = false;
        // Selecting the card realigns the brand/model pickers and re-evaluates which commands are
        // available.
        SelectedCard = newCard;
        _host.Toast?.PublishToast(Loc.T("Motion.CardConfig.DraftAddedToast", "已添加新板卡草稿：请配置身份与工程容量，测连后保存。"), ToastLevel.Info);
        _host.Logger.Info($"添加运动卡配置草稿: {newCard.Name}");
    }

    /// <summary>
    /// Only the last card may be removed, so the ids and axis numbers of the remaining cards never
    /// shift. ExecuteCommand_DeleteCard asks for a justification before this method runs.
    /// </summary>
    [PermissionCommand("Motion.CardConfig", CanExecute = nameof(CanDeleteCard), RequireJustification = true)]
    private async Task DeleteCardAsync(CancellationToken ct)
    {
        if (_selectedCard == null) return;
        // A selected card that is not found in Cards ends the command without any action.
        int index = Cards.IndexOf(_selectedCard);
        if (index < 0) return;

        // With cards A, B and C, only C can be deleted; selecting B shows the warning and returns.
        if (index != Cards.Count - 1)
        {
            if (_host.MessageDialog != null)
            {
                await _host.MessageDialog.ShowWarningAsync(
                    Loc.T("Motion.CardConfig.DeleteMiddleCardWarning", "为避免后续板卡轴号前移导致流程或规则引用错位，请先删除最后一张板卡。"),
                    Loc.T("Motion.CardConfig.DeleteMiddleCardTitle", "不能删除中间板卡"));
            }
            return;
        }

        // Name and axis count are read before removal, for use in the confirmation text and the
        // log line.
        string name = _selectedCard.Name;
        int axisCount = _selectedCard.AxisCount;
        // Starts false, so without a dialog service the card is never deleted.
        bool confirmed = false;
        if (_host.MessageDialog != null)
        {
            IDialogResult result = await _host.MessageDialog.ShowConfirmAsync(
                string.Format(
                    Loc.T("Motion.CardConfig.DeleteConfirmFormat", "确定删除板卡「{0}」吗？\n\n该板卡的 {1} 个轴参数将从有效列表中移除，保存配置后生效。"),
                    name,
                    axisCount),
                Loc.T("Motion.CardConfig.DeleteConfirmTitle", "确认删除板卡"));
            confirmed = result.Result == ButtonResult.OK;
        }

        if (!confirmed) return;

        // Removal unhooks the card's listener through OnCardsCollectionChanged and updates the
        // totals; nothing reaches storage until SaveAsync runs.
        Cards.Remove(_selectedCard);
        // Because only the last card can be removed, index - 1 is the new last card. Removing the
        // only card, at index 0, leaves the list empty and the selection null.
        SelectedCard = index > 0 ? Cards[index - 1] : Cards.Count > 0 ? Cards[0] : null;
        _host.Logger.Info($"删除运动卡配置: {name}");
    }

    [PermissionCommand("Motion.CardConfig")]
    private async Task SaveAsync(CancellationToken ct)
    {
        // Must run first: if the stored definitions changed since the last load or save, the
        // editor reloads. The unsaved edits are then replaced by the newer stored data rather than
        // written over it.
        if (!EnsureNotStaleForSave())
        {
            return; // 已被外部更新：已刷新编辑器，请用户确认后重试
        }

        // 保存前校验：CardId 必须唯一
        var duplicatedCardId = Cards.GroupBy(card => card.CardId).FirstOrDefault(group => group.Count() > 1);
        if (duplicatedCardId != null)
        {
            if (_host.MessageDialog != null)
            {
                await _host.MessageDialog.ShowErrorAsync(
                    string.Format(
                        Loc.T("Motion.CardConfig.DuplicateCardIdFormat", "存在重复的板卡号 CardId={0}：{1}。板卡号必须唯一（Key 按板卡号派生），请先修正。"),
                        duplicatedCardId.Key,
                        string.Join(", ", duplicatedCardId.Select(card => card.Name))),
                    Loc.T("Motion.CardConfig.DuplicateCardIdTitle", "板卡号重复"));
            }
            return;
        }

        // Cards whose engineering capacity exceeds the last hardware report need an extra
        // confirmation. Without a dialog service, the save stops here in that case.
        if (Cards.Any(c => c.IsEngineeringOverHardware))
        {
            bool over = false;
            if (_host.MessageDialog != null)
            {
                IDialogResult result = await _host.MessageDialog.ShowConfirmAsync(
                    Loc.T("Motion.CardConfig.SaveOverHardwareConfirm", "至少一张板卡的工程容量大于硬件报告，保存后高号轴/IO 可能越界。仍要保存吗？"),
                    Loc.T("Motion.CardConfig.SaveOverHardwareTitle", "工程容量超过硬件"));
                over = result.Result == ButtonResult.OK;
            }
            if (!over)
            {
                return;
            }
        }

        // When no dialog service exists, this final confirmation is skipped and saving proceeds
        // directly.
        if (_host.MessageDialog != null)
        {
            IDialogResult result = await _host.MessageDialog.ShowConfirmAsync(
                string.Format(
                    Loc.T("Motion.CardConfig.SaveConfirmFormat", "即将保存 {0} 张板卡配置（{1} 个轴），保存后将重建运动运行时（板卡实例、轴/IO 目录与驱动）。确认保存？"),
                    TotalCardCount,
                    TotalAxisCount),
                Loc.T("Motion.CardConfig.SaveConfirmTitle", "板卡配置保存"));
            if (result.Result != ButtonResult.OK)
                return;
        }

        // Definitions are written before the runtime reload, so the reload reads the new data.
        // Clearing IsDraft afterwards stops later type changes from overwriting these capacities
        // with driver defaults.
        _host.CardCfg.SaveCardDefinitions(Cards);
        foreach (CardCfgItem card in Cards)
        {
            card.IsDraft = false;
        }
        // If no reload service is registered, only a warning is logged and the runtime is not
        // rebuilt.
        ReloadMotionRuntimeFromCfg();
        // Recomputed from the just-saved definitions, so the next staleness check compares against
        // this state.
        _loadedCfgSignature = ComputeCfgSignature();
        _host.Toast?.PublishToast(string.Format(Loc.T("Motion.CardConfig.SavedToastFormat", "板卡配置已保存：{0} 张板卡，{1} 个轴"), TotalCardCount, TotalAxisCount), ToastLevel.Success);
        _host.Logger.Info($"运动卡配置已保存: {Cards.Count} 张卡");
    }

    [PermissionCommand("Motion.CardConfig", CanExecute = nameof(CanApplyHardwareCapacity))]
    private async Task ApplyHardwareCapacityAsync(CancellationToken ct)
    {
        // Repeats the CanApplyHardwareCapacity test, so an invocation that arrives after the state
        // changed does nothing.
        if (_selectedCard is null || !_selectedCard.HasHardwareReport || !_selectedCard.HasCapacityMismatch)
        {
            return;
        }

        // Without a dialog service, confirmation stays false and nothing is applied.
        bool confirmed = false;
        if (_host.MessageDialog != null)
        {
            IDialogResult result = await _host.MessageDialog.ShowConfirmAsync(
                string.Format(
                    Loc.T("Motion.CardConfig.ApplyHardwareConfirmFormat", "将把工程容量改为硬件报告：\n轴 {0} · DI {1} · DO {2} · AI {3} · AO {4}\n\n缩容会截断未保存的通道命名；扩容会追加占位通道。确认采用？"),
                    _selectedCard.ScannedAxisCount,
                    _selectedCard.ScannedDiCount,
                    _selectedCard.ScannedDoCount,
                    _selectedCard.ScannedAdCount,
                    _selectedCard.ScannedDaCount),
                Loc.T("Motion.CardConfig.ApplyHardwareTitle", "采用硬件容量"));
            confirmed = result.Result == ButtonResult.OK;
        }

        if (!confirmed)
        {
            return;
        }

        // Changes only the in-memory item; a save is still needed to persist it.
        _selectedCard.ApplyHardwareReportToEngineering();
        // The axis count may have changed, so totals are recomputed. The mismatch state may change
        // too, so the command's availability is re-queried.
        UpdateSummary();
        _applyHardwareCapacityCommand?.RaiseCanExecuteChanged();
        _host.Toast?.PublishToast(Loc.T("Motion.CardConfig.ApplyHardwareToast", "已采用硬件容量到工程配置（尚未保存）。"), ToastLevel.Success);
    }

    /// <summary>
    /// 调用板卡重载服务重新加载配置
    /// </summary>
    public void ReloadMotionRuntimeFromCfg()
    {
        // Saving relies on this call to rebuild the runtime from the freshly written definitions.
        if (_configurationReloadService != null)
        {
            _configurationReloadService.ReloadFromCfg();
        }
        else
        {
            _host.Logger.Warn("未注册 IMotionCfgReload，跳过运动运行时重载");
        }
    }

    /// <summary>
    /// 调用板卡重载服务重新加载轴参数与变量
    /// </summary>
    public void ReloadMotionAxisParamsAndVariables()
    {
        // Unlike ReloadMotionRuntimeFromCfg, this asks the service for the axis-parameter reload
        // only.
        if (_configurationReloadService != null)
        {
            _configurationReloadService.ReloadAxisParamsFromCfg();
        }
        else
        {
            _host.Logger.Warn("未注册 IMotionCfgReload，跳过轴参数与变量重载");
        }
    }

    /// <summary>
    /// 重新加载板卡配置
    /// </summary>
    public void Reload()
    {
        // Remembered by CardId so the same card can be selected again among the freshly loaded
        // items.
        int? previousCardId = _selectedCard?.CardId;
        // Removing one card at a time from the end raises a Remove event for each card, which lets
        // OnCardsCollectionChanged unhook every listener. Clear would raise Reset, which carries
        // no old items.
        while (Cards.Count > 0)
        {
            Cards.RemoveAt(Cards.Count - 1);
        }

        // Before each loaded card is added, it takes its connection state and hardware report from
        // the matching runtime card.
        IReadOnlyList<CardCfgItem> loadedCards = _host.CardCfg.LoadCardDefinitions();
        foreach (CardCfgItem card in loadedCards)
        {
            SyncCardFromRuntime(card);
            Cards.Add(card);
        }

        // Falls back to the first card when the previous id is gone or nothing was selected; an
        // empty list leaves the selection null.
        SelectedCard = Cards.FirstOrDefault(card => previousCardId.HasValue && card.CardId == previousCardId.Value)
            ?? Cards.FirstOrDefault();
        IsLeftPaneCollapsed = false;
        UpdateSummary();
        // Recorded after loading, so the staleness check treats this content as the new baseline.
        _loadedCfgSignature = ComputeCfgSignature();
        _host.Logger.Info($"运动卡配置已重新加载: {Cards.Count} 张卡");
    }

    /// <summary>
    /// 检查编辑器快照是否过期
    /// 过期时自动刷新并提示，返回 false
    /// </summary>
    public bool EnsureNotStaleForSave()
    {
        // 若底层已被应用机型模板改写，则刷新而非以过期快照覆盖磁盘
        if (!string.Equals(ComputeCfgSignature(), _loadedCfgSignature, StringComparison.Ordinal))
        {
            _host.Logger.Warn("板卡配置保存被拦截：底层配置已变化（可能来自应用机型模板），编辑器快照已过期，正在自动刷新。");
            // Reload replaces the editor contents with the stored state and records its signature,
            // so retrying the save right after passes this check.
            Reload();
            _host.Toast?.PublishToast(Loc.T("Motion.CardConfig.StaleRefreshedToast", "底层运动配置已更新（可能来自应用机型模板），已刷新为最新，请确认后重新保存。"), ToastLevel.Warning);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Reads the definitions from the card configuration source again rather than from Cards, so it
    /// reflects what is stored, not what is being edited. Per card it joins the id, the type and
    /// five capacities, then each channel list as Key:Name pairs, then each axis as name, pulses
    /// per mm, home mode and direction. Cards are separated by "|". Card 0 of type X with 4 axes
    /// starts as "0/X/4/...". Fields outside this set, such as the name and the IP address, do not
    /// affect the signature.
    /// </summary>
    private string ComputeCfgSignature() =>
        string.Join("|", _host.CardCfg.LoadCardDefinitions().Select(card =>
            $"{card.CardId}/{card.CardType}/{card.AxisCount}/{card.DiCount}/{card.DoCount}/{card.AdCount}/{card.DaCount};" +
            $"{string.Join(",", card.DiChannels.Select(ch => ch.Key + ":" + ch.Name))};" +
            $"{string.Join(",", card.DoChannels.Select(ch => ch.Key + ":" + ch.Name))};" +
            $"{string.Join(",", card.AiChannels.Select(ch => ch.Key + ":" + ch.Name))};" +
            $"{string.Join(",", card.AoChannels.Select(ch => ch.Key + ":" + ch.Name))};" +
            $"{string.Join(",", card.AxisParams.Select(ax => $"{ax.Name}:{ax.PulsePerMm}:{ax.HomeMode}:{ax.HomeDirection}"))}"));

    /// <summary>
    /// 事件监听 ------------------------------------------------------------------
    /// </summary>
    private void OnMotionRuntimeReloaded(MotionRuntimeReloadedEvent reloadedEvent)
    {
        // Runs Reload directly when already on the dispatcher thread; otherwise it queues Reload
        // with BeginInvoke, since Cards and bound properties must be changed on that thread.
        if (_dispatcher.CheckAccess())
        {
            Reload();
        }
        else
        {
            _dispatcher.BeginInvoke(new Action(Reload));
        }
    }

    /// <summary>释放事件订阅。</summary>
    public void Dispose()
    {
        // Stops further runtime-reload events from reaching this instance.
        _runtimeReloadSubscription?.Dispose();
    }

    /// <summary>
    /// 连接测试
    /// </summary>
    [PermissionCommand("Motion.CardConfig", CanExecute = nameof(CanTestConnection))]
    private async Task TestConnectionAsync(CancellationToken ct)
    {
        // Captured locally, so the whole test, including its awaits, works on the card that was
        // selected when it started, even if the selection changes meanwhile.
        var selectedCard = _selectedCard;
        if (selectedCard == null) return;

        // IsTesting disables the command through CanTestConnection until the finally block clears
        // it.
        IsTesting = true;
        ConnectionTestResult = null;

        try
        {
            _host.Logger.Info($"测试连接: {selectedCard.Name} ({selectedCard.CardType})");

            // A runtime card with the same CardId is tested in place; otherwise the configuration
            // service tests the edited settings.
            IMotionCard? existingCard = _host.CardService.Cards.FirstOrDefault(card => card.CardId == selectedCard.CardId);
            MotionCardConnectionTestResult result;
            if (existingCard != null)
            {
                // Runs on a thread-pool thread so the driver calls do not block the UI.
                // ConfigureAwait(true) returns to the UI context for the property updates below.
                result = await Task.Run(() =>
                {
                    // An initialized card is only status-polled, while an uninitialized one is
                    // initialized here. A return code of 0 means success, and any other code is
                    // shown as the error number. The messages name the state before the call.
                    bool wasInitialized = existingCard.IsInitialized;
                    int code = wasInitialized ? existingCard.GetStatus() : existingCard.Initialize();
                    if (code != 0)
                    {
                        return new MotionCardConnectionTestResult
                        {
                            Success = false,
                            Message = wasInitialized
                                ? string.Format(Loc.T("Motion.CardConfig.StatusCheckFailedFormat", "状态检查失败，错误码: {0}"), code)
                                : string.Format(Loc.T("Motion.CardConfig.InitFailedFormat", "初始化失败，错误码: {0}"), code)
                        };
                    }

                    return new MotionCardConnectionTestResult
                    {
                        Success = true,
                        Message = wasInitialized
                            ? Loc.T("Motion.CardConfig.ConnectSuccessReused", "连接成功（复用已创建实例）")
                            : Loc.T("Motion.ConnectionSuccess", "连接成功"),
                        AxisCount = existingCard.AxisCount,
                        DiCount = existingCard.DiCount,
                        DoCount = existingCard.DoCount,
                        AdCount = existingCard.AdCount,
                        DaCount = existingCard.DaCount
                    };
                }, ct).ConfigureAwait(true);
            }
            else
            {
                result = await _host.CardCfg.TestConnectionAsync(selectedCard).ConfigureAwait(true);
            }

            // Any returned result, success or failure, sets both the test flag and the card's
            // IsConnected.
            ConnectionTestResult = result.Success;
            selectedCard.IsConnected = result.Success;

            if (result.Success)
            {
                // Stores the reported counts as the card's hardware report; the card then works
                // out whether they differ from the engineering values.
                selectedCard.SetHardwareReport(
                    result.AxisCount,
                    result.DiCount,
                    result.DoCount,
                    result.AdCount,
                    result.DaCount);
                // Writes the backing field and raises the change directly. While a card is
                // selected, StatusText returns that card's Summary instead of this message.
                _statusText = result.Message;
                OnPropertyChanged(nameof(StatusText));
                // The new report can enable or disable ApplyHardwareCapacity.
                _applyHardwareCapacityCommand?.RaiseCanExecuteChanged();

                if (selectedCard.HasCapacityMismatch)
                {
                    _host.Toast?.PublishToast(
                        Loc.T("Motion.CardConfig.MismatchToast", "测连成功：工程容量与硬件报告不一致，可点「采用硬件容量」或保留工程值。"),
                        ToastLevel.Warning);
                }
                else
                {
                    _host.Toast?.PublishToast(result.Message, ToastLevel.Success);
                }

                _host.Logger.Info($"连接测试完成: {selectedCard.Name} - {result.Message}");
            }
            else
            {
                _statusText = result.Message;
                OnPropertyChanged(nameof(StatusText));
                _host.Logger.Warn($"连接测试失败: {selectedCard.Name} - {result.Message}");
            }
        }
        catch (Exception ex)
        {
            // An exception, including a cancelled Task.Run, marks the test as failed and is only
            // logged. It does not propagate, so the wrapper's audit entry is not marked Failed.
            ConnectionTestResult = false;
            selectedCard.IsConnected = false;
            _host.Logger.Error($"连接测试失败: {selectedCard.Name}", ex);
        }
        finally
        {
            IsTesting = false;
        }
    }

    /// <summary>
    /// 命令执行 ------------------------------------------------------------------
    /// </summary>
    public ICommand AddCardCommand => _addCardCommand ?? (_addCardCommand = new PermissionCommand(_securityService, "Motion.CardConfig", () => ExecuteCommand_AddCard()));

    /// <summary>
    /// 0 when idle and 1 while running; CompareExchange makes a second invocation during a run
    /// return immediately.
    /// </summary>
    private int _isCommandBusy_AddCard;
    private PermissionCommand? _addCardCommand;
    /// <summary>
    /// Each of the five wrappers has the same shape. It claims the busy flag, builds an audit entry
    /// marked Success and runs the action. On an exception it marks the entry Failed with the
    /// message and rethrows. Finally it releases the flag and logs the entry, swallowing any
    /// logging error.
    /// </summary>
    private void ExecuteCommand_AddCard()
    {
        if (Interlocked.CompareExchange(ref _isCommandBusy_AddCard, 1, 0) != 0) return;
        var entry = new SecurityAuditEntry
        {
            Action = "Motion.CardConfig",
            Username = _securityService?.CurrentUser?.Username ?? string.Empty,
            Result = AuditResult.Success
        };
        try
        {
            AddCard();
        }
        catch (Exception ex)
        {
            entry.Result = AuditResult.Failed;
            entry.Detail = ex.Message;
            throw;
        }
        finally
        {
            Interlocked.Exchange(ref _isCommandBusy_AddCard, 0);
            // An audit-log failure is ignored, so it can neither replace the original exception
            // nor break the command.
            try { _audit?.Log(entry); } catch { }
        }
    }

    /// <summary>
    /// CanDeleteCard is queried again each time SelectedCard changes.
    /// </summary>
    public ICommand DeleteCardCommand => _deleteCardCommand ?? (_deleteCardCommand = new AsyncPermissionCommand(_securityService, "Motion.CardConfig", () => ExecuteCommand_DeleteCard(), () => CanDeleteCard()));

    private int _isCommandBusy_DeleteCard;
    private AsyncPermissionCommand? _deleteCardCommand;
    private async Task ExecuteCommand_DeleteCard(CancellationToken ct = default)
    {
        if (Interlocked.CompareExchange(ref _isCommandBusy_DeleteCard, 1, 0) != 0) return;
        var entry = new SecurityAuditEntry
        {
            Action = "Motion.CardConfig",
            Username = _securityService?.CurrentUser?.Username ?? string.Empty,
            Result = AuditResult.Success
        };
        try
        {
            // A cancelled reason prompt is audited as Cancelled and the delete never runs. A given
            // reason is stored on the audit entry.
            if (!RequestJustification("Motion.CardConfig", "DeleteCard", out var justification))
            { entry.Result = AuditResult.Cancelled; entry.Detail = "用户取消理由输入"; return; }
            entry.Justification = justification;
            // The entry stays Success when the user declines the confirmation or picks a card
            // other than the last one, because DeleteCardAsync returns normally in those cases.
            await DeleteCardAsync(ct).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            entry.Result = AuditResult.Failed;
            entry.Detail = ex.Message;
            throw;
        }
        finally
        {
            Interlocked.Exchange(ref _isCommandBusy_DeleteCard, 0);
            try { _audit?.Log(entry); } catch { }
        }
    }

    /// <summary>
    /// Save has no CanExecute predicate; it relies on the checks inside SaveAsync.
    /// </summary>
    public ICommand SaveCommand => _saveCommand ?? (_saveCommand = new AsyncPermissionCommand(_securityService, "Motion.CardConfig", () => ExecuteCommand_Save()));

    private int _isCommandBusy_Save;
    private AsyncPermissionCommand? _saveCommand;
    private async Task ExecuteCommand_Save(CancellationToken ct = default)
    {
        // Blocks a second save while the confirmation dialogs of the first are still open.
        if (Interlocked.CompareExchange(ref _isCommandBusy_Save, 1, 0) != 0) return;
        var entry = new SecurityAuditEntry
        {
            Action = "Motion.CardConfig",
            Username = _securityService?.CurrentUser?.Username ?? string.Empty,
            Result = AuditResult.Success
        };
        try
        {
            await SaveAsync(ct).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            entry.Result = AuditResult.Failed;
            entry.Detail = ex.Message;
            throw;
        }
        finally
        {
            Interlocked.Exchange(ref _isCommandBusy_Save, 0);
            try { _audit?.Log(entry); } catch { }
        }
    }

    /// <summary>
    /// Its availability is re-queried on selection change, on card report or mismatch changes, and
    /// after a test or an apply.
    /// </summary>
    public ICommand ApplyHardwareCapacityCommand => _applyHardwareCapacityCommand ?? (_applyHardwareCapacityCommand = new AsyncPermissionCommand(_securityService, "Motion.CardConfig", () => ExecuteCommand_ApplyHardwareCapacity(), () => CanApplyHardwareCapacity()));

    private int _isCommandBusy_ApplyHardwareCapacity;
    private AsyncPermissionCommand? _applyHardwareCapacityCommand;
    private async Task ExecuteCommand_ApplyHardwareCapacity(CancellationToken ct = default)
    {
        // Same reentrancy guard as the other wrappers, here spanning the confirmation dialog.
        if (Interlocked.CompareExchange(ref _isCommandBusy_ApplyHardwareCapacity, 1, 0) != 0) return;
        var entry = new SecurityAuditEntry
        {
            Action = "Motion.CardConfig",
            Username = _securityService?.CurrentUser?.Username ?? string.Empty,
            Result = AuditResult.Success
        };
        try
        {
            await ApplyHardwareCapacityAsync(ct).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            entry.Result = AuditResult.Failed;
            entry.Detail = ex.Message;
            throw;
        }
        finally
        {
            Interlocked.Exchange(ref _isCommandBusy_ApplyHardwareCapacity, 0);
            try { _audit?.Log(entry); } catch { }
        }
    }

    /// <summary>
    /// Re-queried on selection change and whenever IsTesting changes.
    /// </summary>
    public ICommand TestConnectionCommand => _testConnectionCommand ?? (_testConnectionCommand = new AsyncPermissionCommand(_securityService, "Motion.CardConfig", () => ExecuteCommand_TestConnection(), () => CanTestConnection()));

    private int _isCommandBusy_TestConnection;
    private AsyncPermissionCommand? _testConnectionCommand;
    private async Task ExecuteCommand_TestConnection(CancellationToken ct = default)
    {
        // Together with IsTesting, this keeps two tests from overlapping.
        if (Interlocked.CompareExchange(ref _isCommandBusy_TestConnection, 1, 0) != 0) return;
        var entry = new SecurityAuditEntry
        {
            Action = "Motion.CardConfig",
            Username = _securityService?.CurrentUser?.Username ?? string.Empty,
            Result = AuditResult.Success
        };
        try
        {
            await TestConnectionAsync(ct).ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            entry.Result = AuditResult.Failed;
            entry.Detail = ex.Message;
            throw;
        }
        finally
        {
            Interlocked.Exchange(ref _isCommandBusy_TestConnection, 0);
            try { _audit?.Log(entry); } catch { }
        }
    }

    /// <summary>
    /// 命令可用性检查 ------------------------------------------------------------------
    /// </summary>
    private bool CanDeleteCard() => _selectedCard != null;

    /// <summary>
    /// Also false while a test runs, so the button stays disabled for the duration.
    /// </summary>
    private bool CanTestConnection() => _selectedCard != null && !_isTesting;

    /// <summary>
    /// Requires both a hardware report and a mismatch with the engineering values.
    /// </summary>
    private bool CanApplyHardwareCapacity()
        => _selectedCard is { HasHardwareReport: true, HasCapacityMismatch: true };

    /// <summary>
    /// 从配置加载板卡配置
    /// </summary>
    private void LoadFromCfg()
    {
        // Runs once from the constructor into the empty Cards; unlike Reload, it neither clears
        // cards nor restores a previous selection.
        foreach (CardCfgItem card in _host.CardCfg.LoadCardDefinitions())
        {
            SyncCardFromRuntime(card);
            Cards.Add(card);
        }

        // An empty configuration leaves SelectedCard null, so StatusText shows the ready text.
        if (Cards.Count > 0)
            SelectedCard = Cards[0];

        IsLeftPaneCollapsed = false;
        UpdateSummary();
        _loadedCfgSignature = ComputeCfgSignature();
        _host.Logger.Info($"加载运动卡配置: {Cards.Count} 张卡");
    }

    /// <summary>
    /// 同步选中板卡的品牌/型号选择状态
    /// </summary>
    private void SyncBrandModelFromCard()
    {
        if (_selectedCard == null) return;

        // Card types match descriptors case-insensitively; an unknown type leaves the pickers as
        // they were.
        CardTypeDescriptor? desc = _allDescriptors.FirstOrDefault(d =>
            string.Equals(d.CardType, _selectedCard.CardType, StringComparison.OrdinalIgnoreCase));
        if (desc == null) return;

        // Both simulated brands collapse into one group, so the brand option is looked up by the
        // normalized id.
        string brandGroup = NormalizeBrandGroup(desc.Brand);
        MotionCardBrandOption? brandOption = Brands.FirstOrDefault(b =>
            string.Equals(b.BrandId, brandGroup, StringComparison.OrdinalIgnoreCase));

        // Raising the depth means that if the view writes the brand or model back during these
        // notifications, the setters only store the value without changing the card.
        _brandModelSyncDepth++;
        try
        {
            // The field is set directly, so no model reset or driver defaults run, unlike in the
            // SelectedBrand setter.
            _selectedBrand = brandOption;
            _currentModels = FilterModelsForBrand(brandGroup);
            OnPropertyChanged(nameof(SelectedBrand));
            OnPropertyChanged(nameof(CurrentModels));
            OnPropertyChanged(nameof(SelectedModel));
        }
        finally
        {
            _brandModelSyncDepth--;
        }
    }

    /// <summary>
    /// 更新当前品牌的可用型号列表
    /// </summary>
    private void UpdateModelsForBrand(bool applyDriverDefaultsIfDraft)
    {
        // Called when the user picks a brand. It switches the card to the brand's first model
        // whenever the card's type differs from that model.
        if (_selectedBrand == null || _selectedCard == null) return;

        var models = FilterModelsForBrand(_selectedBrand.BrandId);
        CardTypeDescriptor? firstModel = models.FirstOrDefault();

        bool cardTypeChanged = false;
        _brandModelSyncDepth++;
        try
        {
            _currentModels = models;
            OnPropertyChanged(nameof(CurrentModels));

            // A brand with no models leaves the card type unchanged. Because CardType is changed
            // inside the guarded block, Card_PropertyChanged does not call SyncBrandModelFromCard
            // back.
            if (firstModel != null
                && !string.Equals(_selectedCard.CardType, firstModel.CardType, StringComparison.OrdinalIgnoreCase))
            {
                _selectedCard.CardType = firstModel.CardType;
                cardTypeChanged = true;
            }

            OnPropertyChanged(nameof(SelectedModel));
        }
        finally
        {
            _brandModelSyncDepth--;
        }

        // Driver defaults are applied after the guard is released and only to unsaved drafts, so
        // saved cards keep their configured capacities.
        if (applyDriverDefaultsIfDraft && cardTypeChanged && _selectedCard.IsDraft)
        {
            ApplyDriverDefaultsToCard(_selectedCard);
        }
    }

    /// <summary>
    /// 更新摘要统计
    /// </summary>
    private void UpdateSummary()
    {
        // Recomputed in full on every call rather than adjusted by deltas.
        TotalCardCount = Cards.Count;

        // Cards with 8 and 4 axes give 2 cards and 12 axes in total.
        int axisSum = 0;
        for (int i = 0; i < Cards.Count; i++)
            axisSum += Cards[i].AxisCount;
        TotalAxisCount = axisSum;
        // StatusText can show the selected card's Summary, so it is refreshed alongside the
        // totals.
        OnPropertyChanged(nameof(StatusText));
    }

    /// <summary>
    /// 从运行时适配器反向注入能力报告与连接状态
    /// </summary>
    private void SyncCardFromRuntime(CardCfgItem card)
    {
        // Matched by CardId; a card with no runtime counterpart keeps the connection state and
        // report it was loaded with.
        IMotionCard? runtimeCard = _host.CardService.Cards.FirstOrDefault(x => x.CardId == card.CardId);
        if (runtimeCard == null)
        {
            return;
        }

        card.IsConnected = runtimeCard.IsInitialized;
        // Counts are copied only from an initialized runtime card; an uninitialized one leaves the
        // card without a new hardware report.
        if (runtimeCard.IsInitialized)
        {
            card.SetHardwareReport(
                runtimeCard.AxisCount,
                runtimeCard.DiCount,
                runtimeCard.DoCount,
                runtimeCard.AdCount,
                runtimeCard.DaCount);
        }
    }

    /// <summary>
    /// 根据型号应用驱动默认容量
    /// </summary>
    private void ApplyDriverDefaultsToCard(CardCfgItem card)
    {
        // The endpoint is filled first, so a simulated card passes its address to the
        // driver-default query.
        ApplyDefaultEndpointIfEmpty(card);
        MotionCardConnectionTestResult defaults = _host.CardCfg.GetDriverDefaultCapacity(card.CardType, card.CardId, card.IpAddress);
        // Unlike AddCard, non-positive defaults keep the card's current values rather than fixed
        // numbers; a driver returning 0 axes leaves an 8-axis card at 8.
        card.ApplyEngineeringCapacity(
            defaults.AxisCount > 0 ? defaults.AxisCount : card.AxisCount,
            defaults.DiCount > 0 ? defaults.DiCount : card.DiCount,
            defaults.DoCount > 0 ? defaults.DoCount : card.DoCount,
            defaults.AdCount > 0 ? defaults.AdCount : card.AdCount,
            defaults.DaCount > 0 ? defaults.DaCount : card.DaCount);
        // Recomputes totals for the possibly changed capacities.
        UpdateSummary();
    }

    /// <summary>
    /// 为模拟网络卡填充默认接入端点
    /// </summary>
    private static void ApplyDefaultEndpointIfEmpty(CardCfgItem card)
    {
        // The == comparison is ordinal and case-sensitive, so only the exact TcpSimulate type gets
        // the endpoint, and an existing non-blank address is kept.
        if (card.CardType == "TcpSimulate"
            && string.IsNullOrWhiteSpace(card.IpAddress))
        {
            card.IpAddress = SimDefaultEndpoint;
        }
    }

    /// <summary>
    /// 构建品牌列表
    /// </summary>
    private IReadOnlyList<MotionCardBrandOption> BuildBrands()
    {
        // 按归一化的品牌分组，避免「TcpSimulate / Simulate」出现两个根节点
        return _allDescriptors
            .Select(d => NormalizeBrandGroup(d.Brand))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(id => id, StringComparer.OrdinalIgnoreCase)
            .Select(id => new MotionCardBrandOption(id, ResolveBrandDisplayName(id)))
            .ToArray();
    }

    /// <summary>
    /// 根据品牌分组标识过滤可用型号
    /// </summary>
    private List<CardTypeDescriptor> FilterModelsForBrand(string brandGroupId)
    {
        // The simulated group collects descriptors under either simulated brand name. Other groups
        // match their normalized brand case-insensitively. A new list is returned on every call.
        if (IsSimulateBrandGroup(brandGroupId))
        {
            return _allDescriptors.Where(d => IsSimulateBrandGroup(d.Brand)).ToList();
        }

        return _allDescriptors
            .Where(d => string.Equals(NormalizeBrandGroup(d.Brand), brandGroupId, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    /// <summary>
    /// 将驱动品牌 Key 映射为编辑器分组标识
    /// </summary>
    private static string NormalizeBrandGroup(string brand)
    {
        // Both simulated names map to TcpSimulate; any other brand is returned unchanged, keeping
        // its original casing.
        if (IsSimulateBrandGroup(brand))
        {
            return "TcpSimulate";
        }

        return brand;
    }

    /// <summary>
    /// Case-insensitive, so "simulate" and "TCPSIMULATE" also count as simulated.
    /// </summary>
    private static bool IsSimulateBrandGroup(string brand)
        => string.Equals(brand, "TcpSimulate", StringComparison.OrdinalIgnoreCase)
           || string.Equals(brand, "Simulate", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Matches on the upper-cased id, so the casing of a driver's brand key does not matter; an
    /// unrecognized id is displayed as the id itself.
    /// </summary>
    private static string ResolveBrandDisplayName(string brandGroupId)
        => brandGroupId.ToUpperInvariant() switch
        {
            "TCPSIMULATE" or "SIMULATE" => Loc.T("Motion.Brand.Simulate", "仿真"),
            "LEISAI" => Loc.T("Motion.Brand.LeiSai", "雷赛"),
            "ZMOTION" => Loc.T("Motion.Brand.ZMotion", "正运动"),
            "GOOGOLTECH" => Loc.T("Motion.Brand.GoogolTech", "固高"),
            "ADLINK" => Loc.T("Motion.Brand.Adlink", "凌华"),
            _ => brandGroupId,
        };

    /// <summary>
    /// 集合变更处理
    /// </summary>
    private void OnCardsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Removed items are unhooked before added ones are hooked, so a Replace moves the listener
        // from the old card to the new one.
        if (e.OldItems != null)
        {
            foreach (CardCfgItem item in e.OldItems)
                item.PropertyChanged -= Card_PropertyChanged;
        }
        if (e.NewItems != null)
        {
            foreach (CardCfgItem item in e.NewItems)
                item.PropertyChanged += Card_PropertyChanged;
        }
        // Every add, remove or replace recomputes the card and axis totals.
        UpdateSummary();
    }

    /// <summary>
    /// 卡片属性变更监听 - 更新摘要和状态
    /// </summary>
    private void Card_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // An AxisCount change on any card updates the totals; other properties matter only for the
        // selected card.
        if (e.PropertyName == nameof(CardCfgItem.AxisCount))
        {
            UpdateSummary();
        }
        else if (sender == _selectedCard)
        {
            // Changes to the report or mismatch state can toggle the availability of
            // ApplyHardwareCapacity.
            if (e.PropertyName is nameof(CardCfgItem.HasCapacityMismatch) or nameof(CardCfgItem.HasHardwareReport))
            {
                _applyHardwareCapacityCommand?.RaiseCanExecuteChanged();
            }
            else if (e.PropertyName == nameof(CardCfgItem.Summary))
            {
                // StatusText shows the selected card's Summary, so a Summary change is forwarded.
                OnPropertyChanged(nameof(StatusText));
            }
            else if (e.PropertyName == nameof(CardCfgItem.CardType) && _brandModelSyncDepth == 0)
            {
                // Reached only when CardType changed from outside the view model's own guarded
                // updates, such as direct editing of the card.
                SyncBrandModelFromCard();
            }
        }
    }

    /// <summary>
    /// 属性定义 ------------------------------------------------------------------
    /// </summary>
    public ObservableCollection<CardCfgItem> Cards { get; }
    /// <summary>
    /// A real change clears the previous test result, realigns the brand and model pickers with the
    /// new card and re-queries every selection-dependent command.
    /// </summary>
    public CardCfgItem? SelectedCard
    {
        get => _selectedCard;
        set
        {
            if (SetProperty(ref _selectedCard, value))
            {
                OnPropertyChanged(nameof(StatusText));
                ConnectionTestResult = null;
                SyncBrandModelFromCard();
                _testConnectionCommand?.RaiseCanExecuteChanged();
                _deleteCardCommand?.RaiseCanExecuteChanged();
                _applyHardwareCapacityCommand?.RaiseCanExecuteChanged();
            }
        }
    }
    /// <summary>
    /// 可选品牌列表
    /// </summary>
    public IReadOnlyList<MotionCardBrandOption> Brands => _brands ??= BuildBrands();

    /// <summary>
    /// During a sync, only the field is stored, without notification or a model update. Otherwise a
    /// real change repopulates the models and may switch the card type.
    /// </summary>
    public MotionCardBrandOption? SelectedBrand
    {
        get => _selectedBrand;
        set
        {
            if (_brandModelSyncDepth > 0)
            {
                _selectedBrand = value;
            }
            else if (SetProperty(ref _selectedBrand, value))
            {
                UpdateModelsForBrand(applyDriverDefaultsIfDraft: true);
            }
        }
    }
    /// <summary>
    /// 当前品牌的可用型号列表
    /// </summary>
    public IReadOnlyList<CardTypeDescriptor> CurrentModels => _currentModels;
    /// <summary>
    /// Derived rather than stored: the getter looks up the card's type among CurrentModels and
    /// returns null when no listed model has that type.
    /// </summary>
    public CardTypeDescriptor? SelectedModel
    {
        get => _selectedCard == null
            ? null
            : CurrentModels.FirstOrDefault(m =>
                string.Equals(m.CardType, _selectedCard.CardType, StringComparison.OrdinalIgnoreCase));
        set
        {
            // Writes made by the view during a sync are ignored, and a null selection never clears
            // the card type.
            if (_brandModelSyncDepth > 0) return;
            if (value == null || _selectedCard == null) return;
            if (!string.Equals(_selectedCard.CardType, value.CardType, StringComparison.OrdinalIgnoreCase))
            {
                _selectedCard.CardType = value.CardType;
                // Only drafts take driver defaults, the same rule as the brand path.
                if (_selectedCard.IsDraft)
                {
                    ApplyDriverDefaultsToCard(_selectedCard);
                }
                OnPropertyChanged(nameof(SelectedModel));
            }
        }
    }
    /// <summary>
    /// Shown only while no card is selected; otherwise the getter returns the selected card's
    /// Summary.
    /// </summary>
    private string _statusText = Loc.T("Motion.Ready", "就绪");
    public string StatusText
    {
        get => _selectedCard != null ? _selectedCard.Summary : _statusText;
        set => SetProperty(ref _statusText, value);
    }
    public int TotalCardCount
    {
        get => _totalCardCount;
        // The setter is private, and UpdateSummary is its only writer.
        private set => SetProperty(ref _totalCardCount, value);
    }
    public int TotalAxisCount
    {
        get => _totalAxisCount;
        // Also written only by UpdateSummary, as the sum of AxisCount over all cards.
        private set => SetProperty(ref _totalAxisCount, value);
    }
    /// <summary>
    /// Null means untested, true means passed, and false means failed or threw.
    /// </summary>
    public bool? ConnectionTestResult
    {
        get => _connectionTestResult;
        private set => SetProperty(ref _connectionTestResult, value);
    }
    public bool IsTesting
    {
        get => _isTesting;
        private set
        {
            // Re-queries TestConnection availability, since CanTestConnection reads this flag.
            if (SetProperty(ref _isTesting, value))
            {
                _testConnectionCommand?.RaiseCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Set to false when a card is added and on every load, so the pane is expanded after those
    /// actions.
    /// </summary>
    public bool IsLeftPaneCollapsed
    {
        get => _isLeftPaneCollapsed;
        set => SetProperty(ref _isLeftPaneCollapsed, value);
    }
}
