/*
 * Binds the IO monitor view to its view model, which is activated on every Loaded and deactivated
 * on every Unloaded of the view.
 */
using System.Windows.Controls;
using Plugin.Platform.Motion.Wpf.ViewModels;

namespace Plugin.Platform.Motion.Wpf.Views;

/// <summary>IO 监控视图：DI/DO/AI/AO 列表、DO 切换与 DA 设置。</summary>
public partial class IOMonitorView : UserControl
{
    public IOMonitorView(IOMonitorViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        Loaded += (_, _) => viewModel.Activate();
        Unloaded += (_, _) => viewModel.Deactivate();
    }
}
