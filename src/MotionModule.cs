/*
 * Registers the motion plugin with the Prism host and runs the motion runtime's start and stop
 * sequence. RegisterTypes builds services, setting views, a guide source and a resource-context
 * panel on a Microsoft ServiceCollection, copies them into the Prism registry with Populate, and
 * then adds two Prism navigation targets. OnInitialized then registers the assembly's localization
 * resources. MotionRuntimeParticipant declares that it depends on the safety and variable plugins.
 * During StartAsync it retries runtime initialization, then registers variables, the binding
 * lifecycle and drivers; StopAsync removes the variable side before stopping the motion service.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Plugin.Platform.Motion.CfgCenter;
using Plugin.Platform.Motion.Resources;
using Plugin.Platform.Motion.Services;
using Plugin.Platform.Motion.Wpf.ViewModels;
using Plugin.Platform.Motion.Wpf.Views;
using Prism.Ioc;
using Prism.Modularity;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Behavior;
using SDM.Plugin.SDK.CfgCenter;
using SDM.Plugin.SDK.Registration;
using SDM.Plugin.SDK.ResourceContext;
using SDM.Equipment.Operation;
using SDM.Motion.Abstractions;
using SDM.Motion.Runtime.Composition;
using SDM.UI.Controls.Guides;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Settings;

namespace Plugin.Platform.Motion
{
    [AutoRegister]
    public class MotionModule : IModule
    {
        /// <summary>
        /// Runs after type registration, so the localization service comes from the populated
        /// container; the null-conditional call skips resource registration when the resolve yields
        /// null.
        /// </summary>
        public void OnInitialized(IContainerProvider containerProvider)
        {
            var localizationService = containerProvider.Resolve<ILocalizationService>();
            localizationService?.RegisterResourceProviders(
                "Motion",
                typeof(MotionModule).Assembly);
        }

        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            // Registrations go on a ServiceCollection because the helpers used here
            // (AddSingletonAlias, AddMotionRuntime, RegisterSettingView) extend
            // IServiceCollection; Populate then moves them all into Prism in one step.
            var services = new ServiceCollection();

            // 由插件 SDK 自动发现的配置状态契约保持给宿主配置中心使用。
            services.AddSingleton<MotionCfgStepStatusProvider>();
            services.AddSingletonAlias<ICfgStepStatusProvider, MotionCfgStepStatusProvider>();

            services.AddSingleton<MotionRuntimeText>();
            services.AddSingletonAlias<IMotionRuntimeText, MotionRuntimeText>();
            services.AddSingleton<MotionCardCfgService>();
            services.AddSingleton<MotionConfigurationSnapshotProvider>();
            services.AddSingletonAlias<IConfigurationSnapshotProvider, MotionConfigurationSnapshotProvider>();
            // Transient, unlike the other view models, so every resolve gets its own
            // AxisCtrlViewModel, including each CardCfgEditorView build and each call of the panel
            // provider's factory.
            services.AddTransient<AxisCtrlViewModel>();
            services.AddSingleton<CardCfgEditorViewModel>();
            // A singleton, so IOMonitorView and CardCfgEditorView, built below, receive the same
            // IOMonitorViewModel instance.
            services.AddSingleton<IOMonitorViewModel>();
            services.AddSingleton<SafetyBypassSettingsViewModel>();

            // Must run before Populate, or the runtime, participant and view registrations would
            // not be part of what is copied into the Prism container.
            ConfigureManual(services);
            containerRegistry.Populate(services);

            // Runs after Populate and directly on the Prism registry, because
            // RegisterForNavigation extends IContainerRegistry rather than IServiceCollection.
            ConfigurePrism(containerRegistry);
        }

        /// <summary>
        /// Lists the module's own service and view-model types together with every type the
        /// MotionWorkbenchHost factory below resolves through GetRequiredService.
        /// </summary>
        private static readonly Type[] __SdmRequiredServiceTypes =
        {
            typeof(MotionCardCfgService),
            typeof(AxisCtrlViewModel),
            typeof(CardCfgEditorViewModel),
            typeof(IOMonitorViewModel),
            typeof(SafetyBypassSettingsViewModel),
            typeof(Prism.Events.IEventAggregator),
            typeof(SDM.Core.Abstractions.ILogService),
            typeof(SDM.Core.Cfg.ICfgFile),
            typeof(IOperationGate),
            typeof(ICommandSafetyBypass),
            typeof(IHardwareHandleTable),
            typeof(SDM.Motion.Runtime.Services.MotionCardManager)
        };

        private void ConfigureManual(IServiceCollection services)
        {
            services.AddMotionRuntime();
            services.AddSingleton<MotionRuntimeParticipant>();
            services.AddSingletonAlias<ISdmRuntimeParticipant, MotionRuntimeParticipant>();
            // The factory runs when the host is first resolved. Members filled by
            // GetRequiredService throw if their service is missing, while GetService members
            // (Endpoints, Toast, Localization, Safety, Security, Audit, MessageDialog) stay null
            // when absent. Toast is optional, but EventAggregator requires the same
            // IEventAggregator type, so a missing aggregator fails construction first.
            services.AddSingleton(sp => new MotionWorkbenchHost
            {
                Logger = sp.GetRequiredService<SDM.Core.Abstractions.ILogService>(),
                Hardware = sp.GetRequiredService<IHardwareHandleTable>(),
                Endpoints = sp.GetService<SDM.Equipment.Abstractions.IEndpointDirectory>(),
                CardCfg = sp.GetRequiredService<MotionCardCfgService>(),
                CardService = sp.GetRequiredService<SDM.Motion.Runtime.Services.MotionCardManager>(),
                Toast = sp.GetService<Prism.Events.IEventAggregator>(),
                Localization = sp.GetService<SDM.UI.Foundation.Localization.ILocalizationService>(),
                CfgFile = sp.GetRequiredService<SDM.Core.Cfg.ICfgFile>(),
                Safety = sp.GetService<SDM.Core.Abstractions.ISafetySystem>(),
                CommandSafetyBypass = sp.GetRequiredService<ICommandSafetyBypass>(),
                OperationPolicy = sp.GetRequiredService<IOperationGate>(),
                EventAggregator = sp.GetRequiredService<Prism.Events.IEventAggregator>(),
                Security = sp.GetService<SDM.Core.Abstractions.ISecurityService>(),
                Audit = sp.GetService<SDM.Core.Abstractions.ISecurityAuditService>(),
                MessageDialog = sp.GetService<Prism.Dialogs.IDialogService>()
            });
            // The view model is passed as a factory, so an AxisCtrlViewModel is resolved only when
            // the provider invokes it, and each invocation yields a new transient instance. The
            // logger is resolved once, when the provider itself is created.
            services.AddSingleton<IResourceCtxPanelProvider>(sp =>
                new AxisResourceContextPanelProvider(
                    () => sp.GetRequiredService<AxisCtrlViewModel>(),
                    sp.GetRequiredService<SDM.Core.Abstractions.ILogService>()));

            // Puts the IO monitor page in the Maintenance.IO section, visible from Operator mode
            // up; Loc.T takes the resource key plus a default text.
            services.RegisterSettingView(
                new SettingViewDef
                {
                    SettingId = "Motion.IOMonitor",
                    SettingName = SDM.UI.Foundation.Localization.Loc.T("Motion.ViewName.IOMonitor", "IO监控"),
                    SectionId = "Maintenance.IO",
                    Icon = "Light",
                    Order = 10,
                    MinOperationMode = OperationMode.Operator
                },
                ctx => new IOMonitorView(ctx.GetRequiredService<IOMonitorViewModel>()));
            // A single instance, built here from this assembly, is registered, so no factory runs
            // when it is resolved.
            services.AddSingleton<IGuideSource>(new FileSystemGuideSource(
                typeof(MotionModule).Assembly));

            // Card configuration requires Engineer mode; each build of the editor view gets the
            // shared IOMonitorViewModel and a fresh AxisCtrlViewModel.
            services.RegisterSettingView(
                new SettingViewDef
                {
                    SettingId = "Motion.CardConfig",
                    SettingName = SDM.UI.Foundation.Localization.Loc.T("Motion.CardConfig", "板卡配置"),
                    SectionId = "Device",
                    Icon = "Control",
                    Order = 10,
                    MinOperationMode = OperationMode.Engineer
                },
                ctx => new CardCfgEditorView(
                    ctx.GetRequiredService<CardCfgEditorViewModel>(),
                    ctx.GetRequiredService<AxisCtrlViewModel>(),
                    ctx.GetRequiredService<IOMonitorViewModel>()));

            // Adds the safety-bypass settings to the general device composite at order 90, limited
            // to Engineer mode, and rendered even while the composite is locked.
            services.RegisterCompositeCustomMember(
                "Composite.Device.General",
                "Motion.SafetyBypass.Title",
                90,
                ctx => new SafetyBypassSettingsView(
                    ctx.GetRequiredService<SafetyBypassSettingsViewModel>()),
                renderWhenLocked: true,
                minOperationMode: OperationMode.Engineer);
        }

        private void ConfigurePrism(IContainerRegistry containerRegistry)
        {
            containerRegistry.RegisterForNavigation<AxisCtrlView, AxisCtrlViewModel>("Motion.AxisControl");
            // The navigation name matches the IO monitor setting id above; both routes build an
            // IOMonitorView.
            containerRegistry.RegisterForNavigation<IOMonitorView, IOMonitorViewModel>("Motion.IOMonitor");
        }
    }

    /// <summary>
    /// 运动控制服务启动参与者，负责运行时配置装载、变量/驱动注册与启停。
    /// </summary>
    internal sealed class MotionRuntimeParticipant : ISdmRuntimeParticipant
    {
        private readonly SDM.Motion.Abstractions.IMotionRuntimeService _motionService;
        private readonly SDM.Motion.Abstractions.IMotionRtIntegration _runtimeIntegration;
        private readonly SDM.Motion.Abstractions.IHardwareHandleTable _hardware;
        /// <summary>
        /// Every registered editor is injected, but StartAsync uses only the first variable editor.
        /// </summary>
        private readonly System.Collections.Generic.IEnumerable<SDM.Variable.Abstractions.IVariableEditor> _variableEditors;
        private readonly System.Collections.Generic.IEnumerable<SDM.Variable.Abstractions.IVariableBindingEditor> _bindingEditors;
        /// <summary>
        /// Start and Stop are called on the first lifecycle only, and only when at least one
        /// binding editor is registered.
        /// </summary>
        private readonly System.Collections.Generic.IEnumerable<SDM.Motion.Abstractions.IIoVariableBindingLifecycle> _bindingLifecycles;
        private readonly SDM.Core.Abstractions.ILogService _logger;
        /// <summary>
        /// With 5 attempts and 1000 ms between them, startup makes at most 5 InitializeAsync calls
        /// with 4 delays, about 4 s of waiting beyond the init time itself.
        /// </summary>
        private const int StartupInitializationAttempts = 5;
        private const int StartupRetryDelayMs = 1000;

        public MotionRuntimeParticipant(
            SDM.Motion.Abstractions.IMotionRuntimeService motionService,
            SDM.Motion.Abstractions.IMotionRtIntegration runtimeIntegration,
            SDM.Motion.Abstractions.IHardwareHandleTable hardware,
            System.Collections.Generic.IEnumerable<SDM.Variable.Abstractions.IVariableEditor> variableEditors,
            System.Collections.Generic.IEnumerable<SDM.Variable.Abstractions.IVariableBindingEditor> bindingEditors,
            System.Collections.Generic.IEnumerable<SDM.Motion.Abstractions.IIoVariableBindingLifecycle> bindingLifecycles,
            SDM.Core.Abstractions.ILogService logger)
        {
            _motionService = motionService;
            _runtimeIntegration = runtimeIntegration;
            _hardware = hardware;
            _variableEditors = variableEditors;
            _bindingEditors = bindingEditors;
            _bindingLifecycles = bindingLifecycles;
            _logger = logger;

            // 启动编排为单向依赖：运动层不再被安全/变量插件的启动状态回调。
            Descriptor = new RuntimeParticipantDescriptor(
                "Plugin.Platform.Motion",
                "运动控制服务",
                RuntimeCriticality.Required,
                dependencies: new[]
                {
                    "Plugin.Platform.Safety",
                    "Plugin.Platform.Variable"
                });
        }

        /// <summary>
        /// Set once in the constructor; its Id is also the owner passed to RegisterPrefix during
        /// variable registration.
        /// </summary>
        public RuntimeParticipantDescriptor Descriptor { get; }

        /// <summary>
        /// Only honours cancellation and logs; hardware initialization happens in StartAsync.
        /// </summary>
        public System.Threading.Tasks.Task InitializeAsync(System.Threading.CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            _logger.Info("运动控制服务配置初始化完成");
            return System.Threading.Tasks.Task.CompletedTask;
        }

        public async System.Threading.Tasks.Task StartAsync(System.Threading.CancellationToken ct)
        {
            _logger.Info("运动控制服务启动中...");

            // Returns after the retries whether or not initialization succeeded, so the result is
            // checked right after.
            await InitializeMotionWithRetryAsync(ct).ConfigureAwait(false);

            // 波形等能力依赖的实时后端初始化失败时不能被视为已启动；继续存活会因后端为空而无人报警。
            if (!_motionService.IsInitialized)
            {
                throw new InvalidOperationException("运动控制服务初始化失败，设备配置不能激活: "
                    + (_motionService.InitializationError ?? "未知错误"));
            }

            // Only the first editor is used. With none registered, variable registration is
            // skipped, but drivers are still registered below.
            var variableEditor = System.Linq.Enumerable.FirstOrDefault(_variableEditors);
            if (_runtimeIntegration.HasVariableEditor && variableEditor != null)
            {
                variableEditor.RegisterPrefix(_runtimeIntegration.VariablePrefix, Descriptor.Id);
                _runtimeIntegration.RegisterVariables();

                // When any binding editor exists, at least one IIoVariableBindingLifecycle must be
                // registered, because First throws InvalidOperationException on an empty sequence;
                // StopAsync uses the same check.
                if (System.Linq.Enumerable.Any(_bindingEditors))
                {
                    System.Linq.Enumerable.First(_bindingLifecycles).Start();
                }

                _logger.Info($"已注册 Motion 变量到变量系统（{_motionService.AxisCount} 轴, " +
                             $"DI={_hardware.DigitalInputs.Count}, DO={_hardware.DigitalOutputs.Count}, " +
                             $"AD={_hardware.AnalogInputs.Count}, DA={_hardware.AnalogOutputs.Count}）");

            }

            // Runs whether or not variables were registered, and only after the initialization
            // check has passed.
            _runtimeIntegration.RegisterDrivers();

            _logger.Info("运动控制服务已启动");
        }

        /// <summary>
        /// Nothing runs at application-ready; all startup work happens in StartAsync.
        /// </summary>
        public System.Threading.Tasks.Task OnApplicationReadyAsync(System.Threading.CancellationToken ct)
        {
            return System.Threading.Tasks.Task.CompletedTask;
        }

        public async System.Threading.Tasks.Task StopAsync(System.Threading.CancellationToken ct)
        {
            _logger.Info("运动控制服务停止中...");

            // Variables are removed even if StartAsync skipped registering them, and this happens
            // before the binding lifecycle and the motion service stop.
            _runtimeIntegration.RemoveVariables();

            if (System.Linq.Enumerable.Any(_bindingEditors))
            {
                System.Linq.Enumerable.First(_bindingLifecycles).Stop();
            }

            await _motionService.StopServiceAsync(ct).ConfigureAwait(false);

            _logger.Info("运动控制服务已停止");
        }

        /// <summary>
        /// Calls InitializeAsync once per attempt and returns as soon as IsInitialized is true.
        /// After the fifth failure it returns without a delay and leaves StartAsync to throw.
        /// Example: success on attempt 3 gives two warnings, two 1000 ms delays and one
        /// retry-success info log naming attempt 3.
        /// </summary>
        private async System.Threading.Tasks.Task InitializeMotionWithRetryAsync(System.Threading.CancellationToken ct)
        {
            for (var attempt = 1; attempt <= StartupInitializationAttempts; attempt++)
            {
                await _motionService.InitializeAsync(ct).ConfigureAwait(false);
                if (_motionService.IsInitialized)
                {
                    if (attempt > 1)
                    {
                        _logger.Info($"运动控制服务启动重试成功（第 {attempt} 次）");
                    }

                    return;
                }

                if (attempt >= StartupInitializationAttempts)
                {
                    return;
                }

                _logger.Warn($"运动控制服务尚未就绪，{StartupRetryDelayMs}ms 后重试 " +
                              $"({attempt}/{StartupInitializationAttempts})：{_motionService.InitializationError ?? "未知错误"}");
                // Cancelling the token during this delay ends the loop with a cancellation
                // exception instead of another attempt.
                await System.Threading.Tasks.Task.Delay(StartupRetryDelayMs, ct).ConfigureAwait(false);
            }
        }
    }
}
