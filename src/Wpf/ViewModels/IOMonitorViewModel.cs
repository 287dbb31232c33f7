/*
 * A WPF view model shows live digital and analog IO points and lets a permitted user toggle
 * digital outputs and set analog outputs. On first activation it subscribes to the card editor's
 * channel collections, builds one point per endpoint from the host's endpoint directory, and
 * overlays names, units and active-low flags from card configuration. A background loop captures a
 * snapshot of every point about every 100 ms off the UI thread and hands it to the dispatcher
 * captured at construction, but only while the view is active and not disposed. Writes pass a busy
 * flag, the operation policy, an optional safety check and the hardware call, and each attempt
 * leaves a security audit entry. Activate, Deactivate and Dispose share the _isActive, _disposed
 * and cancellation state that the loop checks.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using SDM.Core.Diagnostics;
using SDM.Core.Abstractions;
using SDM.Core.Cfg;
using SDM.Core.Cfg.Options;
using SDM.Core.Events;
using SDM.Core.Models;
using SDM.Core.Security;
using SDM.Equipment.Abstractions;
using SDM.Equipment.Operation;
using SDM.UI.Foundation.Dialogs;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Mvvm;
using SDM.Motion.Abstractions;
using Prism.Events;
using SDM.Plugin.SDK.Registration;
using SDM.Plugin.SDK.Units;
using Prism.Navigation.Regions;

namespace Plugin.Platform.Motion.Wpf.ViewModels
{
    /// <summary>
    /// IO监控ViewModel
    /// </summary>
    [Singleton]
    public sealed class IOMonitorViewModel : SecuredObservableObject, INavigationAware, IRegionMemberLifetime, IDisposable
    {
        /// <summary>
        /// Busy flag for the toggle command, 0 when idle and 1 while a toggle runs; it is changed
        /// only through Interlocked so that overlapping invocations see a single winner.
        /// </summary>
        private int _isCommandBusy_ToggleDo;
        private AsyncPermissionCommand<IoPointViewModel>? _toggleDoCommand;
        /// <summary>
        /// Same busy-flag scheme as the toggle flag, kept separate so a pending analog write does
        /// not block a digital toggle.
        /// </summary>
        private int _isCommandBusy_SetDa;
        private AsyncPermissionCommand<AnalogPointViewModel>? _setDaCommand;
        private readonly MotionWorkbenchHost _host;
        private readonly CardCfgEditorViewModel _cardCfgEditorViewModel;
        private readonly IUnitSystemService? _unitSystemService;
        /// <summary>
        /// Dispatcher of the thread that ran the constructor; RunOnUiThread marshals to it, so the
        /// instance must be built on the UI thread.
        /// </summary>
        private readonly System.Windows.Threading.Dispatcher _dispatcher;
        /// <summary>
        /// Rate-limits refresh-loop error logging; it is asked before each error log and after each
        /// successful pass.
        /// </summary>
        private readonly FailureLogGate _refreshLogGate = new();
        /// <summary>
        /// Cancelled and disposed in Dispose; its token ends the refresh loop, both at the delay
        /// and at the snapshot task.
        /// </summary>
        private readonly CancellationTokenSource _refreshCts = new();
        /// <summary>
        /// Cards whose four channel collections currently carry OnIoChannelsCollectionChanged, so
        /// the same handlers can be removed later and no card is subscribed twice.
        /// </summary>
        private readonly List<CardCfgItem> _subscribedCards = new();
        /// <summary>
        /// True between Activate and Deactivate; the refresh loop keeps running while this is false
        /// but skips its work.
        /// </summary>
        private bool _isActive;
        private bool _disposed;
        /// <summary>
        /// Set once after Initialize returns. Initialize catches its own errors, so the flag is
        /// also set after a failed load and a later Activate does not load again.
        /// </summary>
        private bool _isInitialized;
        /// <summary>
        /// Ensures only one refresh loop is started for the lifetime of this singleton, however
        /// often the view is navigated to.
        /// </summary>
        private bool _refreshLoopStarted;
        private string _statusText = Loc.T("Motion.Ready", "准备就绪");

        #region 命令
        /// <summary>
        /// Created on first access and cached. The same "IO.Write" key is written as the Action of
        /// the audit entry in the handler.
        /// </summary>
        public ICommand ToggleDoCommand => _toggleDoCommand ??= new AsyncPermissionCommand<IoPointViewModel>(_securityService, "IO.Write", ExecuteCommand_ToggleDo);

        private async Task ExecuteCommand_ToggleDo(IoPointViewModel parameter, CancellationToken ct = default)
        {
            // A second invocation while one is running returns at once, so it writes no audit
            // entry and does not touch the hardware.
            if (Interlocked.CompareExchange(ref _isCommandBusy_ToggleDo, 1, 0) != 0) return;
            // The entry starts as Success and only becomes Failure when ToggleDoAsync throws,
            // which includes a failed write. A write refused by policy or safety returns normally
            // and is logged as Success.
            var entry = new SecurityAuditEntry
            {
                Action = "IO.Write",
                Username = _securityService?.CurrentUser?.Username ?? string.Empty,
                Result = AuditResult.Success
            };
            // ConfigureAwait(true) resumes on the captured context, so the finally block and any
            // rethrow run where the command was invoked.
            try
            {
                await ToggleDoAsync(parameter, ct).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                entry.Result = AuditResult.Failure;
                entry.Detail = ex.Message;
                throw;
            }
            finally
            {
                // The flag is cleared before auditing, so a slow or failing audit logger cannot
                // keep the command locked.
                Interlocked.Exchange(ref _isCommandBusy_ToggleDo, 0);
                // Audit failures go only to debug output and never replace the original exception
                // or outcome.
                try { _audit?.Log(entry); } catch (Exception auditEx) { System.Diagnostics.Debug.WriteLine("[Audit] Failed to log: " + auditEx.Message); }
            }
        }

        /// <summary>
        /// Lazily created and cached like the toggle command, using the same permission key for
        /// analog writes.
        /// </summary>
        public ICommand SetDaCommand => _setDaCommand ??= new AsyncPermissionCommand<AnalogPointViewModel>(_securityService, "IO.Write", ExecuteCommand_SetDa);

        private async Task ExecuteCommand_SetDa(AnalogPointViewModel parameter, CancellationToken ct = default)
        {
            // Only one analog write runs at a time; overlapping calls return silently and leave no
            // audit entry.
            if (Interlocked.CompareExchange(ref _isCommandBusy_SetDa, 1, 0) != 0) return;
            var entry = new SecurityAuditEntry
            {
                Action = "IO.Write",
                Username = _securityService?.CurrentUser?.Username ?? string.Empty,
                Result = AuditResult.Success
            };
            try
            {
                // SetDaAsync returns normally for a policy refusal or unparsable input, so those
                // cases keep the initial Success result; only thrown exceptions become Failure.
                await SetDaAsync(parameter, ct).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                entry.Result = AuditResult.Failure;
                entry.Detail = ex.Message;
                throw;
            }
            finally
            {
                Interlocked.Exchange(ref _isCommandBusy_SetDa, 0);
                try { _audit?.Log(entry); } catch (Exception auditEx) { System.Diagnostics.Debug.WriteLine("[Audit] Failed to log: " + auditEx.Message); }
            }
        }
        #endregion

        /// <summary>
        /// A null host throws before any field is set, because the base constructor arguments are
        /// read from it. The unit service is optional; without it analog values are shown in their
        /// configured unit.
        /// </summary>
        public IOMonitorViewModel(
            MotionWorkbenchHost host,
            CardCfgEditorViewModel cardCfgEditorViewModel,
            IUnitSystemService? unitSystemService = null)
            : base((host ?? throw new ArgumentNullException(nameof(host))).Security,
                   host.EventAggregator,
                   host.Audit,
                   host.MessageDialog)
        {
            _host = host;
            _cardCfgEditorViewModel = cardCfgEditorViewModel;
            _unitSystemService = unitSystemService;
            // Replaces the field initializer's text with the host's localization when a
            // localization service is present, falling back to the same default text.
            _statusText = GetText("Motion.Ready", "准备就绪");
            
            // 获取 Dispatcher 用于跨线程 UI 更新
            _dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

            // Unit-system changes may arrive on any thread; the handler marshals the display
            // refresh to the UI dispatcher.
            if (_unitSystemService != null)
            {
                _unitSystemService.UnitSystemChanged += OnUnitSystemChanged;
            }

            // All four collections share one handler so HasNoIoChannels is re-announced after any
            // add, remove or clear.
            DigitalInputs.CollectionChanged += OnIoCollectionChanged;
            DigitalOutputs.CollectionChanged += OnIoCollectionChanged;
            AnalogInputs.CollectionChanged += OnIoCollectionChanged;
            AnalogOutputs.CollectionChanged += OnIoCollectionChanged;
        }

        /// <summary>
        /// Uses the host localization service when it exists and returns a non-null text; otherwise
        /// the given default is returned unchanged.
        /// </summary>
        private string GetText(string key, string defaultValue)
        {
            return _host.Localization?.GetText(key, defaultValue) ?? defaultValue;
        }

        /// <summary>
        /// The localized format must hold no more placeholders than the args given, otherwise
        /// string.Format throws a FormatException.
        /// </summary>
        private string FormatText(string key, string defaultFormat, params object?[] args)
        {
            return string.Format(GetText(key, defaultFormat), args);
        }

        /// <summary>
        /// Returns true when the write may proceed. A false result has already set the status text,
        /// shown a warning dialog when one is available, published an error toast and logged a
        /// warning.
        /// </summary>
        private async Task<bool> CheckDebugDoSafetyAsync(IoPointViewModel item, bool targetValue)
        {
            // When prompts are disabled or bypassed the safety service is not consulted at all and
            // the write is allowed.
            if (!ShouldPromptSafetyFailures())
            {
                return true;
            }

            // The context starts from ForIo with these fixed arguments; bit number and hardware
            // path are filled only when the point resolves to an output.
            var context = SafetyContext.ForIo(
                "Motion",
                0,
                IoType.DigitalOutput,
                targetValue);

            // A point whose path cannot be resolved is still evaluated, with the context values
            // from ForIo left in place.
            if (TryGetDigitalOutput(item, out var output) && output is not null)
            {
                context.BitNo = output.LocalIndex;
                context.HardwarePath = output.Key;
            }

            context.OperationDescription = "Debug.WriteDo";
            SafetyCheckResult result;
            // An exception from the safety service is turned into a Blocked result, so evaluation
            // errors refuse the write instead of escaping.
            try
            {
                result = _host.Safety.Evaluate(context);
            }
            catch (Exception ex)
            {
                result = SafetyCheckResult.Blocked(
                    $"Safety check failed: {ex.Message}",
                    "SafetyService");
            }

            if (result.IsAllowed)
            {
                return true;
            }

            // A blank or whitespace-only message counts as no message and selects the generic
            // localized rejection text; otherwise the service's message is passed through Loc.T.
            var rawMessage = string.IsNullOrWhiteSpace(result.Message) ? null : result.Message;
            var message = rawMessage is null
                ? GetText("Motion.IOMonitor.SafetyRejected", "安全检查未通过，已拒绝执行。")
                : Loc.T(rawMessage, null);
            StatusText = message;
            if (_host.MessageDialog is not null)
            {
                await _host.MessageDialog.ShowWarningAsync(
                    message,
                    GetText("Motion.IOMonitor.SafetyTitle", "安全检查"));
            }

            // The toast stays three seconds; the log keeps the raw service message when there was
            // one.
            _host.Toast?.PublishToast(message, ToastLevel.Error, 3000);
            _host.Logger.Warn($"Debug DO command rejected by safety check: {rawMessage ?? message}");
            return false;
        }

        /// <summary>
        /// Decides whether CheckDebugDoSafetyAsync evaluates at all. An active bypass wins first;
        /// then a safety service must exist and both settings must be on.
        /// </summary>
        private bool ShouldPromptSafetyFailures()
        {
            if (_host.CommandSafetyBypass?.IsBypassed == true)
            {
                return false;
            }

            // Safety.json is loaded on every call, so edits take effect on the next toggle without
            // reopening the view.
            var settings = _host.CfgFile?.Load<SafetySettings>("Safety.json", CfgScope.Global);
            // A missing settings file counts as both switches on. Example: no bypass, a safety
            // service present and settings null gives true; EnforceCommandSafetyChecks false gives
            // false.
            return _host.Safety is not null
                && (settings?.EnforceCommandSafetyChecks ?? true)
                && (settings?.ShowDebugSafetyCheckPrompt ?? true);
        }

        #region 属性

        /// <summary>
        /// 数字输入集合
        /// </summary>
        public ObservableCollection<IoPointViewModel> DigitalInputs { get; } = new();

        /// <summary>
        /// 数字输出集合
        /// </summary>
        public ObservableCollection<IoPointViewModel> DigitalOutputs { get; } = new();

        /// <summary>
        /// 模拟输入集合
        /// </summary>
        public ObservableCollection<AnalogPointViewModel> AnalogInputs { get; } = new();

        /// <summary>
        /// 模拟输出集合
        /// </summary>
        public ObservableCollection<AnalogPointViewModel> AnalogOutputs { get; } = new();

        /// <summary>
        /// True only when all four collections are empty, for example after a load that found no
        /// endpoints or failed before adding any.
        /// </summary>
        public bool HasNoIoChannels =>
            DigitalInputs.Count == 0 &&
            DigitalOutputs.Count == 0 &&
            AnalogInputs.Count == 0 &&
            AnalogOutputs.Count == 0;

        private void OnIoCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) =>
            OnPropertyChanged(nameof(HasNoIoChannels));

        /// <summary>
        /// 状态文本
        /// </summary>
        public string StatusText
        {
            get => _statusText;
            private set => SetProperty(ref _statusText, value);
        }

        /// <summary>
        /// Together with the singleton registration and IsNavigationTarget returning true, the
        /// region keeps and reuses this one instance; navigation only toggles activity.
        /// </summary>
        public bool KeepAlive => true;

        /// <summary>
        /// Navigation in calls Activate, which loads on first use and refreshes immediately.
        /// </summary>
        public void OnNavigatedTo(NavigationContext navigationContext) => Activate();

        public bool IsNavigationTarget(NavigationContext navigationContext) => true;

        /// <summary>
        /// Navigation away only clears the active flag; subscriptions and the refresh loop stay in
        /// place.
        /// </summary>
        public void OnNavigatedFrom(NavigationContext navigationContext) => Deactivate();

        #endregion

        #region 公共方法

        /// <summary>
        /// 激活IO监控
        /// </summary>
        public void Activate()
        {
            // Loading happens once; later activations reuse the existing points and names.
            if (!_isInitialized)
            {
                Initialize();
                _isInitialized = true;
            }

            if (!_refreshLoopStarted)
            {
                _refreshLoopStarted = true;
                // The loop runs on the thread pool and is started at most once. It stops only
                // through _refreshCts, which Dispose cancels.
                AsyncUi.FireAndForget(() => Task.Run(() => RefreshLoopAsync(_refreshCts.Token)), "IOMonitor.RefreshLoop");
            }

            // Set before the immediate refresh so that the loop, on its next tick, also applies
            // snapshots.
            _isActive = true;
            // A synchronous read on the calling thread, so the view shows current values without
            // waiting for the next loop tick.
            RefreshAllStates();
        }

        /// <summary>
        /// 停用IO监控
        /// </summary>
        public void Deactivate()
        {
            // The loop checks this flag both before capturing and again on the UI thread, so a
            // queued snapshot is dropped after deactivation.
            _isActive = false;
        }

        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // Repeated calls do nothing, so the token source is cancelled and disposed only once.
            if (_disposed) return;

            // Set first so that callbacks already queued on the dispatcher see it and return
            // without touching the collections.
            _disposed = true;
            if (_unitSystemService != null)
            {
                _unitSystemService.UnitSystemChanged -= OnUnitSystemChanged;
            }
            // Detaches from the editor's card list and every tracked channel collection, so editor
            // changes stop reaching this instance.
            UnsubscribeFromCards();
            // Cancellation makes the pending Task.Delay or snapshot task throw
            // OperationCanceledException, which ends the loop; the source is disposed right after.
            _refreshCts.Cancel();
            _refreshCts.Dispose();
        }

        #endregion

        #region 初始化

        /// <summary>
        /// Order matters: subscriptions come first, the point list must exist before names are
        /// applied, and states are read last. Any exception stops the remaining steps and is shown
        /// in the status text.
        /// </summary>
        private void Initialize()
        {
            try
            {
                // Subscribing before loading means editor changes made during the load still
                // trigger a later name reload.
                SubscribeToCards();
                LoadIoList();
                ReloadChannelNames();
                RefreshAllStates();
            }
            catch (Exception ex)
            {
                StatusText = FormatText("Motion.IOMonitor.LoadFailedFormat", "IO界面加载失败: {0}", ex.Message);
                _host.Logger.Error($"IO界面加载失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Rebuilds all four lists from the endpoint directory; a missing directory throws from
        /// RequireEndpoints and is caught by Initialize.
        /// </summary>
        private void LoadIoList()
        {
            DigitalInputs.Clear();
            DigitalOutputs.Clear();
            AnalogInputs.Clear();
            AnalogOutputs.Clear();

            var endpoints = RequireEndpoints();
            // Each entry is resolved through the accessor for its kind; entries of any other kind
            // are skipped.
            foreach (var entry in endpoints.Entries)
            {
                switch (entry.Kind)
                {
                    case EndpointKind.DigitalInput:
                        // The display index is the point's position within its own kind, so the
                        // first DI and the first DO both get 0.
                        DigitalInputs.Add(CreateDigitalPoint(endpoints.Di(entry.Key), entry, DigitalInputs.Count));
                        break;
                    case EndpointKind.DigitalOutput:
                        DigitalOutputs.Add(CreateDigitalPoint(endpoints.Do(entry.Key), entry, DigitalOutputs.Count));
                        break;
                    case EndpointKind.AnalogInput:
                        // Analog inputs display Value and analog outputs display CurrentValue;
                        // this flag chooses which one RefreshDisplay shows.
                        AnalogInputs.Add(CreateAnalogPoint(endpoints.Ai(entry.Key), entry, AnalogInputs.Count, readsCurrentValue: false));
                        break;
                    case EndpointKind.AnalogOutput:
                        AnalogOutputs.Add(CreateAnalogPoint(endpoints.Ao(entry.Key), entry, AnalogOutputs.Count, readsCurrentValue: true));
                        break;
                }
            }

            // Example: three inputs, two outputs and no analog channels give the default text "已加载
            // DI=3 DO=2 AI=0 AO=0".
            StatusText = FormatText(
                "Motion.IOMonitor.LoadedSummaryFormat",
                "已加载 DI={0} DO={1} AI={2} AO={3}",
                DigitalInputs.Count,
                DigitalOutputs.Count,
                AnalogInputs.Count,
                AnalogOutputs.Count);
        }

        /// <summary>
        /// Builds a digital point from an endpoint. Path and Code both hold the endpoint key, card
        /// id and local index come from the hardware handle, and a blank entry name falls back to
        /// the key.
        /// </summary>
        private static IoPointViewModel CreateDigitalPoint(
            IHardwareHandle handle,
            EndpointDirectoryEntry entry,
            int displayIndex) => new()
            {
                Path = entry.Key,
                Index = displayIndex,
                ModId = handle.CardId,
                Point = handle.LocalIndex,
                Code = entry.Key,
                Name = string.IsNullOrWhiteSpace(entry.Name) ? entry.Key : entry.Name
            };

        /// <summary>
        /// Builds an analog point; only the local channel index is taken from the handle, and no
        /// card id is kept.
        /// </summary>
        private static AnalogPointViewModel CreateAnalogPoint(
            IHardwareHandle handle,
            EndpointDirectoryEntry entry,
            int displayIndex,
            bool readsCurrentValue) => new()
            {
                Path = entry.Key,
                Index = displayIndex,
                Channel = handle.LocalIndex,
                Code = entry.Key,
                Name = string.IsNullOrWhiteSpace(entry.Name) ? entry.Key : entry.Name,
                ReadsCurrentValue = readsCurrentValue
            };

        /// <summary>
        /// Listens for cards being added, removed or replaced in the editor, then hooks the channel
        /// collections of the cards present now.
        /// </summary>
        private void SubscribeToCards()
        {
            _cardCfgEditorViewModel.Cards.CollectionChanged += OnCardsCollectionChanged;
            ResubscribeAllCards();
        }

        /// <summary>
        /// Unhooks every tracked card before hooking the current list, so removed cards lose their
        /// handlers and no card ends up with two.
        /// </summary>
        private void ResubscribeAllCards()
        {
            UnsubscribeFromTrackedCards();
            foreach (var card in _cardCfgEditorViewModel.Cards)
            {
                SubscribeCard(card);
            }
        }

        private void SubscribeCard(CardCfgItem card)
        {
            // Contains uses the card's equality, so an item already in the list keeps its single
            // set of handlers.
            if (_subscribedCards.Contains(card))
            {
                return;
            }

            _subscribedCards.Add(card);
            foreach (var collection in EnumerateChannelCollections(card))
            {
                collection.CollectionChanged += OnIoChannelsCollectionChanged;
            }
        }

        private void UnsubscribeFromCards()
        {
            _cardCfgEditorViewModel.Cards.CollectionChanged -= OnCardsCollectionChanged;
            UnsubscribeFromTrackedCards();
        }

        /// <summary>
        /// Walks the same four collections SubscribeCard hooked, removes the handler from each,
        /// then forgets all tracked cards.
        /// </summary>
        private void UnsubscribeFromTrackedCards()
        {
            foreach (var card in _subscribedCards)
            {
                foreach (var collection in EnumerateChannelCollections(card))
                {
                    collection.CollectionChanged -= OnIoChannelsCollectionChanged;
                }
            }

            _subscribedCards.Clear();
        }

        /// <summary>
        /// Used for both hooking and unhooking, so the set of collections stays the same on both
        /// sides.
        /// </summary>
        private static IEnumerable<ObservableCollection<IoChannelCfg>> EnumerateChannelCollections(CardCfgItem card)
        {
            yield return card.DiChannels;
            yield return card.DoChannels;
            yield return card.AiChannels;
            yield return card.AoChannels;
        }

        /// <summary>
        /// Collection events may be raised off the UI thread; the work is marshalled and skipped if
        /// Dispose ran in between.
        /// </summary>
        private void OnCardsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            RunOnUiThread(() =>
            {
                if (_disposed)
                {
                    return;
                }

                // Cards may have been added or removed, so all subscriptions are rebuilt before
                // names are reapplied.
                ResubscribeAllCards();
                ReloadChannelNames();
            });
        }

        /// <summary>
        /// Fires when channels are added to or removed from any tracked card; names are reloaded on
        /// the UI thread.
        /// </summary>
        private void OnIoChannelsCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            RunOnUiThread(() =>
            {
                if (_disposed)
                {
                    return;
                }

                ReloadChannelNames();
            });
        }

        /// <summary>
        /// Reapplies names and metadata to the existing points without rebuilding the lists.
        /// Without an endpoint directory nothing changes.
        /// </summary>
        private void ReloadChannelNames()
        {
            var cards = GetCardsForNameBinding();
            if (_host.Endpoints is null)
            {
                return;
            }

            ApplyDigitalMetadata(DigitalInputs, _host.Endpoints, cards, EndpointKind.DigitalInput, card => card.DiChannels);
            ApplyDigitalMetadata(DigitalOutputs, _host.Endpoints, cards, EndpointKind.DigitalOutput, card => card.DoChannels);
            ApplyAnalogMetadata(AnalogInputs, _host.Endpoints, cards, EndpointKind.AnalogInput, card => card.AiChannels);
            ApplyAnalogMetadata(AnalogOutputs, _host.Endpoints, cards, EndpointKind.AnalogOutput, card => card.AoChannels);
        }

        /// <summary>
        /// Prefers the cards open in the editor, copied so later edits do not alter the array being
        /// read; with no cards there, definitions are loaded from card configuration.
        /// </summary>
        private IReadOnlyList<CardCfgItem> GetCardsForNameBinding()
        {
            if (_cardCfgEditorViewModel.Cards.Count > 0)
            {
                return _cardCfgEditorViewModel.Cards.ToArray();
            }

            return _host.CardCfg.LoadCardDefinitions();
        }

        /// <summary>
        /// For each digital point, the name comes from the configured channel name if set, else the
        /// handle name, else the path. Card id, local index and active-low are refreshed from the
        /// handle and card.
        /// </summary>
        private static void ApplyDigitalMetadata(
            IEnumerable<IoPointViewModel> points,
            IEndpointDirectory directory,
            IReadOnlyList<CardCfgItem> cards,
            EndpointKind kind,
            Func<CardCfgItem, IReadOnlyList<IoChannelCfg>> selector)
        {
            foreach (var point in points)
            {
                // Points without a path are left untouched.
                if (string.IsNullOrWhiteSpace(point.Path))
                {
                    continue;
                }

                // Any lookup failure leaves the point's previous values and moves on to the next
                // point.
                try
                {
                    var handle = kind == EndpointKind.DigitalInput
                        ? directory.Di(point.Path)
                        : directory.Do(point.Path);
                    point.Name = string.IsNullOrWhiteSpace(handle.Name) ? point.Path : handle.Name;
                    point.ModId = handle.CardId;
                    point.Point = handle.LocalIndex;
                    // Example: handle card 2 with local index 5 matches the sixth DI or DO channel
                    // of card 2 in the given list.
                    var card = FindCardChannel(cards, handle.CardId, handle.LocalIndex, selector);
                    if (card is not null)
                    {
                        point.Name = GetConfiguredChannelName(card, point.Name);
                        point.IsActiveLow = card.IsActiveLow;
                    }
                    else
                    {
                        // With no matching configured channel the point falls back to active-low,
                        // the same default IoPointViewModel starts with.
                        point.IsActiveLow = true;
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Analog counterpart of the digital method: it sets name and channel, takes the unit from
        /// the configured channel or clears it, then redraws.
        /// </summary>
        private static void ApplyAnalogMetadata(
            IEnumerable<AnalogPointViewModel> points,
            IEndpointDirectory directory,
            IReadOnlyList<CardCfgItem> cards,
            EndpointKind kind,
            Func<CardCfgItem, IReadOnlyList<IoChannelCfg>> selector)
        {
            foreach (var point in points)
            {
                if (string.IsNullOrWhiteSpace(point.Path))
                {
                    continue;
                }

                try
                {
                    var handle = kind == EndpointKind.AnalogInput
                        ? directory.Ai(point.Path)
                        : directory.Ao(point.Path);
                    point.Name = string.IsNullOrWhiteSpace(handle.Name) ? point.Path : handle.Name;
                    point.Channel = handle.LocalIndex;
                    var card = FindCardChannel(cards, handle.CardId, handle.LocalIndex, selector);
                    if (card is not null)
                    {
                        point.Name = GetConfiguredChannelName(card, point.Name);
                        point.Unit = card.Unit ?? string.Empty;
                    }
                    else
                    {
                        point.Unit = string.Empty;
                    }
                    // A null unit service shows the stored value in the raw configured unit; the
                    // next snapshot redraws through the unit service.
                    point.RefreshDisplay(null);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Returns the channel at localIndex from the first card with the given id whose selected
        /// list is long enough; a too-short list makes the search go on to later cards with the
        /// same id.
        /// </summary>
        private static IoChannelCfg? FindCardChannel(
            IReadOnlyList<CardCfgItem> cards,
            int cardId,
            int localIndex,
            Func<CardCfgItem, IReadOnlyList<IoChannelCfg>> selector)
        {
            foreach (var card in cards)
            {
                if (card.CardId != cardId)
                {
                    continue;
                }

                var channels = selector(card);
                // Example: localIndex 3 with only two channels fails this test, as does a negative
                // index, and the next card is tried.
                if (localIndex >= 0 && localIndex < channels.Count)
                {
                    return channels[localIndex];
                }

            }

            return null;
        }

        private static string GetConfiguredChannelName(IoChannelCfg? channel, string defaultName)
        {
            if (channel is null)
            {
                return defaultName;
            }

            return string.IsNullOrWhiteSpace(channel.Name) ? defaultName : channel.Name;
        }

        /// <summary>
        /// Runs until cancelled. Each pass waits 100 ms, skips when inactive or disposed, reads
        /// hardware on the thread pool and applies the result on the UI thread.
        /// </summary>
        private async Task RefreshLoopAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    // The delay comes first, so it also spaces out retries after an error and is
                    // where cancellation usually surfaces.
                    await Task.Delay(100, cancellationToken);

                    if (_disposed || !_isActive)
                    {
                        continue;
                    }

                    // Hardware reads run on a thread-pool task so slow drivers do not block the
                    // loop's own continuation logic.
                    var snapshot = await Task.Run(CaptureIoSnapshot, cancellationToken);

                    // Applying is queued to the dispatcher and the loop does not wait for it, so
                    // the next capture may start before this one is shown.
                    RunOnUiThread(() =>
                    {
                        // Checked again because Deactivate or Dispose may run between the capture
                        // and this queued callback.
                        if (_disposed || !_isActive)
                        {
                            return;
                        }

                        ApplyIoSnapshot(snapshot, updateStatusText: false);
                    });
                    // Called after each successful pass; when the gate reports a recovery, an info
                    // line notes it and any suppressed repeats.
                    if (_refreshLogGate.Recovered(out var suppressed, "")) _host.Logger.Info($"IO刷新已恢复{(suppressed > 0 ? $"（其间抑制 {suppressed} 条重复日志）" : "")}");
                }
                catch (OperationCanceledException)
                {
                    // Cancellation from the delay or the snapshot task ends the loop; every other
                    // exception is logged through the gate and the loop goes on.
                    break;
                }
                catch (Exception ex)
                {
                    // Repeated errors are logged only when the gate allows it, which keeps a
                    // disconnected card from flooding the log every 100 ms.
                    if (_refreshLogGate.ShouldLog(ex.Message, ""))
                    {
                        _host.Logger.Error($"IO刷新异常: {ex.Message}");
                    }
                }
            }
        }

        /// <summary>
        /// Synchronous capture and apply on the calling thread, with the refresh time written to
        /// the status text; errors become status text and an error log.
        /// </summary>
        private void RefreshAllStates()
        {
            try
            {
                var snapshot = CaptureIoSnapshot();
                ApplyIoSnapshot(snapshot, updateStatusText: true);
            }
            catch (Exception ex)
            {
                StatusText = FormatText("Motion.IOMonitor.RefreshFailedFormat", "IO刷新失败: {0}", ex.Message);
                _host.Logger.Error($"IO刷新异常: {ex.Message}");
            }
        }

        /// <summary>
        /// Converts any resolution failure, such as a missing directory or an empty path, into
        /// false with a null output.
        /// </summary>
        private bool TryGetDigitalOutput(IoPointViewModel item, out IDigitalOutput? output)
        {
            try
            {
                output = GetDigitalOutput(item);
                return true;
            }
            catch (Exception)
            {
                output = null;
                return false;
            }
        }

        private IDigitalInput GetDigitalInput(IoPointViewModel item) => RequireEndpoints().Di(RequirePath(item.Path, "DI"));

        private IDigitalOutput GetDigitalOutput(IoPointViewModel item) => RequireEndpoints().Do(RequirePath(item.Path, "DO"));

        private IAnalogInput GetAnalogInput(AnalogPointViewModel item) => RequireEndpoints().Ai(RequirePath(item.Path, "AI"));

        private IAnalogOutput GetAnalogOutput(AnalogPointViewModel item) => RequireEndpoints().Ao(RequirePath(item.Path, "AO"));

        /// <summary>
        /// Every point accessor goes through this, so a missing directory fails with one message.
        /// </summary>
        private IEndpointDirectory RequireEndpoints() =>
            _host.Endpoints ?? throw new InvalidOperationException("Raw endpoint directory is not available.");

        /// <summary>
        /// Trims the path and throws when nothing is left. Example: " X01 " becomes "X01", while
        /// null or "  " throws with the kind label.
        /// </summary>
        private static string RequirePath(string path, string kind)
        {
            var normalized = path?.Trim() ?? string.Empty;
            if (normalized.Length == 0)
            {
                throw new InvalidOperationException(kind + " 端点路径为空。");
            }

            return normalized;
        }

        /// <summary>
        /// Policy gate for manual IO operations. Returns false (and a
        /// toast) when the operation is denied.
        /// </summary>
        private bool PassesOperationPolicy()
        {
            // Asks policy whether a user-interface IO write is allowed now; a refusal leaves the
            // hardware untouched.
            var decision = _host.OperationPolicy.CanExecute(OperationCommand.IoWrite, CommandSource.UserInterface);
            if (decision.Allowed)
            {
                return true;
            }

            // A refusal shows the policy message in the status text and a five-second toast and
            // logs the reason code, then returns false.
            StatusText = decision.Message;
            _host.Toast?.PublishToast(decision.Message, ToastLevel.Error, 5000);
            _host.Logger.Warn($"手动 IO 操作被策略拒绝: reason={decision.ReasonCode} {decision.Message}");
            return false;
        }

        [PermissionCommand("IO.Write")]
        private async Task ToggleDoAsync(IoPointViewModel item, CancellationToken ct)
        {
            // A policy refusal returns normally, so the command records it as Success.
            if (!PassesOperationPolicy())
            {
                return;
            }

            // Resolution errors here are thrown before the try block, so they skip the dialog
            // below and go straight to the command's audit handling.
            var output = GetDigitalOutput(item);
            // This read computes the value that the safety check approves and that is written.
            var requestedValue = !output.Read();

            // A safety refusal returns without writing; the safety method has already informed the
            // user.
            if (!await CheckDebugDoSafetyAsync(item, requestedValue))
            {
                return;
            }

            try
            {
                // Hardware access runs off the UI thread. The approved value is set inside this
                // delegate.
                await Task.Run(() =>
                {
                    // 写入安全检查已批准的状态（逻辑电平控制）
                    // A false return from Set becomes an exception, which the catch below turns
                    // into status, log and dialog.
                    if (!output.Set(requestedValue))
                    {
                        throw new InvalidOperationException("DO " + item.Code + " write was rejected by hardware or safety guard.");
                    }
                    
                    // 更新 IsActive (逻辑状态：1=有效/Active, 0=无效/Inactive)
                    item.IsActive = requestedValue;
                    // 更新 IsLevelHigh (电平状态：1=高, 0=低)
                    // 根据 active-low 计算电平：
                    // 如果 ActiveLow=true (低电平有效)，有效时电平=低(false)，无效时电平=高(true)
                    // 所以 IsLevelHigh = IsActive XOR IsActiveLow
                    item.IsLevelHigh = requestedValue ^ item.IsActiveLow;
                    _host.Logger.Debug($"DO[{item.Code}] active={requestedValue} (ActiveLow={item.IsActiveLow})");
                }, ct);

                // Reached only after the hardware accepted the value.
                StatusText = FormatText("Motion.IOMonitor.ToggleSuccessFormat", "已切换 {0}", item.Code);
            }
            catch (Exception ex)
            {
                // Errors are shown here and then rethrown, so the command's audit entry records
                // Failure for a failed toggle.
                StatusText = FormatText("Motion.IOMonitor.ToggleFailedFormat", "DO切换失败: {0}", Loc.T(ex.Message, null));
                _host.Logger.Error($"DO切换失败: {ex.Message}", ex);
                // Without a dialog service the failure is shown only in the status text and the
                // log.
                if (_host.MessageDialog is not null)
                {
                    await _host.MessageDialog.ShowWarningAsync(
                        StatusText,
                        GetText("Motion.IOMonitor.SafetyTitle", "安全检查"));
                }
                // Rethrown so ExecuteCommand_ToggleDo records Failure with this message.
                throw;
            }
        }

        [PermissionCommand("IO.Write")]
        private async Task SetDaAsync(AnalogPointViewModel item, CancellationToken ct)
        {
            if (!PassesOperationPolicy())
            {
                return;
            }

            // Parsed with the current culture, so the decimal separator follows the user's locale;
            // TargetValue is not read here.
            if (!double.TryParse(item.TargetValueText, out var targetValue))
            {
                StatusText = FormatText("Motion.IOMonitor.InvalidInputFormat", "输入值无效: {0}", item.TargetValueText);
                return;
            }

            // The write and read-back run on the thread pool. A refused write throws from this
            // task and reaches ExecuteCommand_SetDa without a status update here.
            var actualValue = await Task.Run(() =>
            {
                var ao = GetAnalogOutput(item);
                if (!ao.Set(targetValue))
                {
                    throw new InvalidOperationException("DA " + item.Code + " write was rejected by hardware or safety guard.");
                }
                
                // The value read back after the write, not the requested target, becomes the
                // point's CurrentValue.
                var readback = ao.Read();
                _host.Logger.Debug($"DA[{item.Code}] 输出={targetValue:F3}V, 回读={readback:F3}V");

                return readback;
            }, ct);

            // DisplayValue is not redrawn here; it follows on the next snapshot, whose
            // RefreshDisplay uses CurrentValue for outputs.
            item.CurrentValue = actualValue;
            // The status text reports the requested target, while the debug log above also holds
            // the read-back value.
            StatusText = FormatText("Motion.IOMonitor.SetAnalogOutputFormat", "已设置 {0} = {1:F3}V", item.Code, targetValue);
        }

        /// <summary>
        /// Reads every point in collection order into arrays sized from the counts at the start. A
        /// single failing read throws and discards the whole snapshot.
        /// </summary>
        private IoSnapshot CaptureIoSnapshot()
        {
            var snapshot = new IoSnapshot
            {
                DigitalInputStates = new bool[DigitalInputs.Count],
                DigitalInputLevels = new bool[DigitalInputs.Count],
                DigitalOutputStates = new bool[DigitalOutputs.Count],
                DigitalOutputLevels = new bool[DigitalOutputs.Count],
                AnalogInputValues = new double[AnalogInputs.Count],
                AnalogOutputValues = new double[AnalogOutputs.Count]
            };

            for (var index = 0; index < DigitalInputs.Count; index++)
            {
                var input = GetDigitalInput(DigitalInputs[index]);
                var active = input.Read();
                snapshot.DigitalInputStates[index] = active;
                // The physical level is read separately only when the endpoint offers diagnostics;
                // otherwise it is reported equal to the logical state.
                snapshot.DigitalInputLevels[index] = input is IDigitalSignalDiagnostics diagnostics
                    ? diagnostics.ReadLevel()
                    : active;
            }

            for (var index = 0; index < DigitalOutputs.Count; index++)
            {
                var output = GetDigitalOutput(DigitalOutputs[index]);
                var active = output.Read();
                snapshot.DigitalOutputStates[index] = active;
                snapshot.DigitalOutputLevels[index] = output is IDigitalSignalDiagnostics diagnostics
                    ? diagnostics.ReadLevel()
                    : active;
            }

            for (var index = 0; index < AnalogInputs.Count; index++)
            {
                snapshot.AnalogInputValues[index] = GetAnalogInput(AnalogInputs[index]).Read();
            }

            for (var index = 0; index < AnalogOutputs.Count; index++)
            {
                snapshot.AnalogOutputValues[index] = GetAnalogOutput(AnalogOutputs[index]).Read();
            }

            return snapshot;
        }

        /// <summary>
        /// Writes snapshot values back by index. Each loop stops at the shorter of the array and
        /// the collection, so a list that changed size since capture cannot go out of range.
        /// </summary>
        private void ApplyIoSnapshot(IoSnapshot snapshot, bool updateStatusText)
        {
            // Example: a snapshot of eight inputs applied to a list now holding six updates only
            // the first six.
            for (var index = 0; index < snapshot.DigitalInputStates.Length && index < DigitalInputs.Count; index++)
            {
                DigitalInputs[index].IsActive = snapshot.DigitalInputStates[index];
                DigitalInputs[index].IsLevelHigh = snapshot.DigitalInputLevels[index];
            }

            for (var index = 0; index < snapshot.DigitalOutputStates.Length && index < DigitalOutputs.Count; index++)
            {
                DigitalOutputs[index].IsActive = snapshot.DigitalOutputStates[index];
                DigitalOutputs[index].IsLevelHigh = snapshot.DigitalOutputLevels[index];
            }

            for (var index = 0; index < snapshot.AnalogInputValues.Length && index < AnalogInputs.Count; index++)
            {
                // Value is set before the redraw because inputs display Value.
                AnalogInputs[index].Value = snapshot.AnalogInputValues[index];
                AnalogInputs[index].RefreshDisplay(_unitSystemService);
            }

            for (var index = 0; index < snapshot.AnalogOutputValues.Length && index < AnalogOutputs.Count; index++)
            {
                // Outputs display CurrentValue, so it is set before the redraw.
                AnalogOutputs[index].CurrentValue = snapshot.AnalogOutputValues[index];
                AnalogOutputs[index].RefreshDisplay(_unitSystemService);
            }

            // Only the direct refresh stamps the time; the background loop passes false so the
            // status text keeps the last user message.
            if (updateStatusText)
            {
                StatusText = FormatText(
                    "Motion.IOMonitor.RefreshedAtFormat",
                    "IO状态已刷新 {0}",
                    DateTime.Now.ToString("HH:mm:ss"));
            }
        }
        #endregion

        /// <summary>
        /// Runs the action now when already on the dispatcher thread; otherwise it is queued with
        /// BeginInvoke and the caller does not wait for it.
        /// </summary>
        private void RunOnUiThread(Action action)
        {
            if (_dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                _dispatcher.BeginInvoke(action);
            }
        }

        private void OnUnitSystemChanged(object? sender, EventArgs e)
        {
            RunOnUiThread(RefreshAnalogDisplayUnits);
        }

        /// <summary>
        /// Redraws every analog point so the current unit system takes effect without a new
        /// hardware read.
        /// </summary>
        private void RefreshAnalogDisplayUnits()
        {
            foreach (var input in AnalogInputs)
            {
                input.RefreshDisplay(_unitSystemService);
            }

            foreach (var output in AnalogOutputs)
            {
                output.RefreshDisplay(_unitSystemService);
            }
        }

        /// <summary>
        /// IO 快照
        /// </summary>
        private sealed class IoSnapshot
        {
            /// <summary>
            /// Each array is parallel to the matching collection at capture time, index for index.
            /// </summary>
            public bool[] DigitalInputStates { get; set; } = Array.Empty<bool>();
            public bool[] DigitalInputLevels { get; set; } = Array.Empty<bool>();
            public bool[] DigitalOutputStates { get; set; } = Array.Empty<bool>();
            public bool[] DigitalOutputLevels { get; set; } = Array.Empty<bool>();
            public double[] AnalogInputValues { get; set; } = Array.Empty<double>();
            public double[] AnalogOutputValues { get; set; } = Array.Empty<double>();
        }

        /// <summary>
        /// IO 点位 ViewModel（DI/DO 共用）
        /// ActiveLow 支持：ActiveLow=true (低电平有效)时，物理信号低=有效
        /// ActiveLow=false (高电平有效)时，物理信号高=有效
        /// </summary>
        public sealed class IoPointViewModel : ObservableObject
        {
            /// <summary>
            /// Logical state; IsLevelHigh holds the physical level, and they differ whenever the
            /// point is active-low.
            /// </summary>
            private bool _isActive;
            private bool _isLevelHigh;
            /// <summary>
            /// New points start as active-low; the metadata pass overwrites this from card
            /// configuration.
            /// </summary>
            private bool _isActiveLow = true;  // 默认为低电平有效(active-low)

            public string Path { get; set; } = string.Empty;
            public int Index { get; set; }
            public int ModId { get; set; }
            public int Point { get; set; }
            public string Code { get; set; } = string.Empty;

            private string _name = string.Empty;
            public string Name
            {
                get => _name;
                set
                {
                    // Setters raise change notifications only when the value really changes, so
                    // repeated snapshots with the same state cause no redraw.
                    if (_name == value)
                    {
                        return;
                    }

                    _name = value;
                    OnPropertyChanged(nameof(Name));
                }
            }

            /// <summary>
            /// IO 逻辑状态 (1=有效/Active, 0=无效/Inactive)
            /// </summary>
            public bool IsActive
            {
                get => _isActive;
                set
                {
                    if (_isActive == value)
                    {
                        return;
                    }

                    _isActive = value;
                    OnPropertyChanged(nameof(IsActive));
                    // SignalText is derived from IsActive, so its change is announced too.
                    OnPropertyChanged(nameof(SignalText));
                }
            }

            /// <summary>
            /// 电平状态: DO/DI 直接电平 (1=高, 0=低)
            /// </summary>
            public bool IsLevelHigh
            {
                get => _isLevelHigh;
                set
                {
                    if (_isLevelHigh == value)
                    {
                        return;
                    }

                    _isLevelHigh = value;
                    OnPropertyChanged(nameof(IsLevelHigh));
                    // LevelText is derived from IsLevelHigh and is announced along with it.
                    OnPropertyChanged(nameof(LevelText));
                }
            }

            /// <summary>
            /// 是否为低电平有效 (Active-low)
            /// </summary>
            public bool IsActiveLow
            {
                get => _isActiveLow;
                set
                {
                    if (_isActiveLow == value)
                    {
                        return;
                    }

                    _isActiveLow = value;
                    OnPropertyChanged(nameof(IsActiveLow));
                }
            }

            /// <summary>
            /// 信号状态文本 (有效/无效)
            /// </summary>
            public string SignalText => IsActive
                ? Loc.T("Motion.IO.SignalActive", "有效")
                : Loc.T("Motion.IO.SignalInactive", "无效");

            /// <summary>
            /// 电平文本 (高/低)
            /// </summary>
            public string LevelText => IsLevelHigh
                ? Loc.T("Motion.IO.LevelHigh", "高")
                : Loc.T("Motion.IO.LevelLow", "低");
        }

        /// <summary>
        /// 模拟点位 ViewModel（AI/AO 共用）
        /// </summary>
        public sealed class AnalogPointViewModel : ObservableObject
        {
            /// <summary>
            /// Value holds an input's reading and _currentValue an output's; DisplayValue and
            /// DisplayUnit hold whichever ReadsCurrentValue selects, after optional unit
            /// conversion.
            /// </summary>
            private double _value;
            private double _currentValue;
            private double _displayValue;
            private double _targetValue;
            private string _unit = string.Empty;
            private string _displayUnit = string.Empty;

            public string Path { get; set; } = string.Empty;
            public int Index { get; set; }
            public int Channel { get; set; }
            public string Code { get; set; } = string.Empty;
            /// <summary>
            /// Init-only, so the choice between Value and CurrentValue is fixed when the point is
            /// created.
            /// </summary>
            public bool ReadsCurrentValue { get; init; }

            public string Unit
            {
                get => _unit;
                set
                {
                    if (_unit == value) return;
                    _unit = value;
                    OnPropertyChanged(nameof(Unit));
                }
            }

            public string DisplayUnit
            {
                get => _displayUnit;
                private set
                {
                    if (_displayUnit == value) return;
                    _displayUnit = value;
                    OnPropertyChanged(nameof(DisplayUnit));
                }
            }

            private string _name = string.Empty;
            public string Name
            {
                get => _name;
                set
                {
                    if (_name == value)
                    {
                        return;
                    }

                    _name = value;
                    OnPropertyChanged(nameof(Name));
                }
            }

            /// <summary>
            /// 读取到的值（AI 专用）
            /// </summary>
            public double Value
            {
                get => _value;
                set
                {
                    // Changes smaller than 0.0001 are ignored. Example: 1.00000 to 1.00005 raises
                    // no notification and keeps the old value.
                    if (Math.Abs(_value - value) < 0.0001) return;
                    _value = value;
                    OnPropertyChanged(nameof(Value));
                }
            }

            public double DisplayValue
            {
                get => _displayValue;
                private set
                {
                    if (Math.Abs(_displayValue - value) < 0.0001) return;
                    _displayValue = value;
                    OnPropertyChanged(nameof(DisplayValue));
                }
            }

            /// <summary>
            /// Derives the shown value and unit from the stored value, the configured unit and the
            /// unit service.
            /// </summary>
            public void RefreshDisplay(IUnitSystemService? unitSystemService)
            {
                var storedValue = ReadsCurrentValue ? _currentValue : _value;
                // With no unit service or a blank unit the stored value and unit are shown
                // unchanged.
                if (unitSystemService == null || string.IsNullOrWhiteSpace(Unit))
                {
                    DisplayValue = storedValue;
                    DisplayUnit = Unit;
                    return;
                }

                // The service returns the converted value as Item1 and the unit to show as Item2.
                var display = unitSystemService.FormatForDisplay(storedValue, Unit);
                DisplayValue = display.Item1;
                DisplayUnit = display.Item2;
            }

            /// <summary>
            /// 当前输出值（AO 专用）
            /// </summary>
            public double CurrentValue
            {
                get => _currentValue;
                set
                {
                    if (Math.Abs(_currentValue - value) < 0.0001) return;
                    _currentValue = value;
                    OnPropertyChanged(nameof(CurrentValue));
                }
            }

            private string _targetValueText = "0";
            /// <summary>
            /// 目标值文本（AO 输入框绑定）
            /// </summary>
            public string TargetValueText
            {
                get => _targetValueText;
                set
                {
                    if (_targetValueText == value) return;
                    _targetValueText = value;
                    // Unparsable text keeps the last parsed target. _targetValue is set directly,
                    // so no TargetValue change notification is raised from here.
                    if (double.TryParse(_targetValueText, out var parsed))
                    {
                        _targetValue = parsed;
                    }
                    OnPropertyChanged(nameof(TargetValueText));
                }
            }

            /// <summary>
            /// 目标值（AO 专用，parsed from TargetValueText）
            /// </summary>
            public double TargetValue
            {
                // Setting TargetValue does not update TargetValueText, and SetDaAsync reads the
                // text, not this value.
                get => _targetValue;
                set
                {
                    if (Math.Abs(_targetValue - value) < 0.0001) return;
                    _targetValue = value;
                    OnPropertyChanged(nameof(TargetValue));
                }
            }

        }
    }
}
