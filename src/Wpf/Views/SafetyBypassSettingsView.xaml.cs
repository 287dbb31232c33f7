/*
 * Shows the safety bypass settings by setting the injected view model as the data context once the
 * markup is initialized.
 */
using System.Windows.Controls;
using Plugin.Platform.Motion.Wpf.ViewModels;

namespace Plugin.Platform.Motion.Wpf.Views;

/// <summary>命令安全检查临时旁路设置：状态、操作员与启用/关闭按钮。</summary>
public partial class SafetyBypassSettingsView : UserControl
{
    public SafetyBypassSettingsView(SafetyBypassSettingsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }
}
