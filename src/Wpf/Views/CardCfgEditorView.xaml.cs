using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Plugin.Platform.Motion.Wpf.ViewModels;

namespace Plugin.Platform.Motion.Wpf.Views;

/// <summary>板卡配置视图：板卡列表、编辑区、通道表，以及轴控制与 IO 监控页。</summary>
public partial class CardCfgEditorView : UserControl
{
    public CardCfgEditorView(
        CardCfgEditorViewModel viewModel,
        AxisCtrlViewModel axisCtrlViewModel,
        IOMonitorViewModel ioMonitorViewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        AxisCtrlTab.Content = new AxisCtrlView(axisCtrlViewModel);
        IoMonitorTab.Content = new IOMonitorView(ioMonitorViewModel);

        // The card list hides when IsLeftPaneCollapsed is set (an inverted visibility, so it is
        // applied here rather than through a converter).
        void ApplyLeftPane() => LeftPane.Visibility = viewModel.IsLeftPaneCollapsed ? Visibility.Collapsed : Visibility.Visible;
        ApplyLeftPane();
        viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(CardCfgEditorViewModel.IsLeftPaneCollapsed)) ApplyLeftPane();
        };
    }
}
