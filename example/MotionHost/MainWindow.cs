/*
 * Builds the host window entirely in code from the DI container. Tabs come from three sources, in
 * this order: setting views, composite custom members, then navigation targets, and every view is
 * created once while the window is constructed. The axis row reads its keys from
 * IHardwareHandleTable and, on a click, opens one window for each IResourceCtxPanelProvider that
 * accepts the axis. The status line lists the config-centre step statuses, read at construction
 * and again on every toast, and the toast subscription is disposed when the window closes.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Prism.Events;
using Prism.Navigation.Regions;
using SDM.Core.Events;
using SDM.Motion.Abstractions;
using SDM.Plugin.SDK.CfgCenter;
using SDM.Plugin.SDK.ResourceContext;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Settings;

namespace MotionHost;

/// <summary>
/// The host's main window, built in code: a tab for every registered setting view, composite
/// custom member and navigation target; the axis resource row that opens the resource context
/// panels; and a status line with the config-centre step statuses and the latest toast.
/// </summary>
public sealed class MainWindow : Window
{
    /// <summary>
    /// The container is kept because the handle table, providers and status providers are looked up
    /// again on each refresh or click rather than cached.
    /// </summary>
    private readonly IServiceProvider _services;
    private readonly ComboBox _axisKeys = new() { MinWidth = 220, Margin = new Thickness(8, 0, 8, 0) };
    private readonly TextBlock _stepStatus = new() { Margin = new Thickness(8, 2, 8, 2) };
    private readonly TextBlock _toast = new() { Margin = new Thickness(8, 2, 8, 6) };

    /// <summary>Builds the window from the container's services and the module's navigation targets.</summary>
    public MainWindow(IServiceProvider services, IReadOnlyDictionary<string, Type> navigationTargets)
    {
        _services = services;
        Title = "运动控制宿主示例";
        Width = 1280;
        Height = 860;

        var tabs = new TabControl();
        foreach (var setting in services.GetServices<SettingViewRegistration>())
        {
            // The factory is called once, so each tab holds the single view instance created here.
            tabs.Items.Add(new TabItem { Header = setting.Definition.SettingName, Content = setting.Factory(services) });
        }

        foreach (var member in services.GetServices<CompositeCustomMemberRegistration>())
        {
            // The title key itself is passed as the fallback text.
            tabs.Items.Add(new TabItem { Header = Loc.T(member.TitleKey, member.TitleKey), Content = member.Factory(services) });
        }

        foreach (var (name, viewType) in navigationTargets)
        {
            // Throws if the view type is not registered. ContainerRegistry.RegisterForNavigation
            // registers it as transient, so this is a new instance.
            var view = services.GetRequiredService(viewType);
            // Only a view whose DataContext is INavigationAware is notified, once, with an empty
            // context. No navigated-from call is ever made.
            if (view is FrameworkElement { DataContext: INavigationAware target })
            {
                target.OnNavigatedTo(new NavigationContext());
            }

            tabs.Items.Add(new TabItem { Header = name, Content = view });
        }

        // The axes change when the card configuration is reloaded, so the list is read again on opening.
        _axisKeys.DropDownOpened += (_, _) => RefreshAxisKeys();
        // The first fill selects a key before the drop-down is ever opened.
        RefreshAxisKeys();
        var openPanel = new Button { Content = "打开轴控制面板", Padding = new Thickness(12, 2, 12, 2) };
        openPanel.Click += (_, _) => OpenAxisPanels();
        var axisRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(8),
            Children = { new TextBlock { Text = "轴资源：", VerticalAlignment = VerticalAlignment.Center }, _axisKeys, openPanel }
        };

        var statusBar = new StackPanel { Children = { _stepStatus, _toast } };
        DockPanel.SetDock(axisRow, Dock.Top);
        DockPanel.SetDock(statusBar, Dock.Bottom);
        // The tabs are added last because DockPanel's last child fills the space left between the
        // top row and the bottom status bar.
        Content = new DockPanel { Children = { axisRow, statusBar, tabs } };

        RefreshStepStatus();
        // Toasts may be published from any thread; the text is updated on this window's dispatcher.
        var toastSubscription = services.GetRequiredService<IEventAggregator>().GetEvent<ToastEvent>().Subscribe(toast =>
            Dispatcher.InvokeAsync(() =>
            {
                _toast.Text = $"最新提示 [{LevelText(toast.Level)}]：{toast.Message}";
                RefreshStepStatus();
            }));
        // Disposing the token removes the handler, so later toasts no longer reach the closed
        // window.
        Closed += (_, _) => toastSubscription.Dispose();
    }

    private void RefreshAxisKeys()
    {
        var keys = _services.GetRequiredService<IHardwareHandleTable>().Axes.Select(axis => axis.Key).ToList();
        var selected = _axisKeys.SelectedItem as string;
        _axisKeys.ItemsSource = keys;
        // The selection is kept if its key still exists; otherwise it becomes the first key, or
        // null when there are none. For example, a selected "X" with new keys ["Y","Z"] gives "Y".
        _axisKeys.SelectedItem = selected is not null && keys.Contains(selected) ? selected : keys.FirstOrDefault();
    }

    /// <summary>What the host does on an axis resource click: every provider that handles the axis opens its panel.</summary>
    private void OpenAxisPanels()
    {
        // A null selection, for example when there are no axes, shows a hint instead of opening
        // panels.
        if (_axisKeys.SelectedItem is not string key)
        {
            MessageBox.Show("请先选择一个轴。", "轴控制", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        try
        {
            // The axis can be missing if the table changed after the list was filled; DisplayName
            // is then null.
            var axis = _services.GetRequiredService<IHardwareHandleTable>().Axes.FirstOrDefault(a => a.Key == key);
            // Providers are sorted before filtering. OrderBy is stable, so providers with equal
            // Order keep their registration order.
            var providers = _services.GetServices<IResourceCtxPanelProvider>()
                .OrderBy(provider => provider.Order)
                .Where(provider => provider.CanHandle(key, "Axis"))
                .ToList();
            if (providers.Count == 0)
            {
                MessageBox.Show($"没有可处理轴 {key} 的面板。", "轴控制", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            foreach (var provider in providers)
            {
                var panel = provider.CreatePanel(new ResourceContextPanelRequest { Path = key, DisplayName = axis?.Name });
                // Each panel gets its own non-modal window owned by this one, so it stays above
                // the main window and closes with it.
                new Window
                {
                    Title = panel.Title,
                    Width = panel.Width,
                    Height = panel.Height,
                    Content = panel.Content,
                    Owner = this,
                    WindowStartupLocation = WindowStartupLocation.CenterOwner
                }.Show();
            }
        }
        catch (Exception ex)
        {
            // Errors from the lookup, CanHandle or CreatePanel are shown instead of crashing.
            // Windows already opened for earlier providers stay open.
            MessageBox.Show($"打开轴控制面板失败：{ex.Message}", "轴控制", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void RefreshStepStatus()
    {
        // Gives one entry for each step id of each provider, in provider order; configured steps
        // also show their count.
        var statuses = _services.GetServices<ICfgStepStatusProvider>()
            .SelectMany(provider => provider.StepIds.Select(provider.GetStatus))
            .Select(status => status.IsConfigured
                ? $"{status.StepId}: 已配置 ({status.Count})"
                : $"{status.StepId}: 未配置");
        // With no providers, only the prefix is shown.
        _stepStatus.Text = "配置状态：" + string.Join("    ", statuses);
    }

    /// <summary>
    /// Any level not listed here is shown as the information text.
    /// </summary>
    private static string LevelText(ToastLevel level) => level switch
    {
        ToastLevel.Success => "成功",
        ToastLevel.Warning => "警告",
        ToastLevel.Error => "错误",
        _ => "信息"
    };
}
