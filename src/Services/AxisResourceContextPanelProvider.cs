/*
 * Serves as the context panel provider for axis resources. CanHandle accepts only requests whose
 * resourceId is "Axis" and whose path is not blank. CreatePanel gets a view model from the
 * injected factory and narrows it to a point's axis list when the request source carries one. It
 * then preselects the axis named by the path and returns an AxisCtrlView in a descriptor. For a
 * point-scope request, the view is placed under a banner that shows the point name and the axis
 * bound from the view model.
 */
using System;
using System.Collections.Generic;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

using Plugin.Platform.Motion.Wpf.ViewModels;
using Plugin.Platform.Motion.Wpf.Views;

using SDM.Core.Abstractions;
using SDM.Plugin.SDK.ResourceContext;

namespace Plugin.Platform.Motion.Services
{
    /// <summary>
    /// 处理轴资源点击，并返回承载通用 AxisCtrlView 的上下文面板描述。
    /// </summary>
    public sealed class AxisResourceContextPanelProvider : IResourceCtxPanelProvider
    {
        /// <summary>
        /// Invoked once per CreatePanel call to obtain the view model for that panel.
        /// </summary>
        private readonly Func<AxisCtrlViewModel> _viewModelFactory;
        /// <summary>
        /// Optional; every use goes through ?. so a null logger simply drops the warning.
        /// </summary>
        private readonly ILogService? _logger;

        /// <summary>
        /// 初始化轴资源上下文面板提供器。
        /// </summary>
        public AxisResourceContextPanelProvider(Func<AxisCtrlViewModel> viewModelFactory, ILogService? logger = null)
        {
            _viewModelFactory = viewModelFactory ?? throw new ArgumentNullException(nameof(viewModelFactory));
            _logger = logger;
        }

        /// <inheritdoc/>
        public int Order => 10;

        /// <inheritdoc/>
        public bool CanHandle(string path, string resourceId)
            => resourceId == "Axis" && !string.IsNullOrWhiteSpace(path);

        /// <inheritdoc/>
        public ResourceContextPanelDescriptor CreatePanel(ResourceContextPanelRequest request)
        {
            var viewModel = _viewModelFactory();
            // A source of type KeyValuePair<string, IReadOnlyList<string>> marks a point-scope
            // request: Key is the point name and Value is the axis list passed to SetAxisScope,
            // before the path is preselected.
            if (request.Source is KeyValuePair<string, IReadOnlyList<string>> scope)
            {
                viewModel.SetAxisScope(scope.Value);
            }

            // A failed preselection does not stop the panel from opening; it only logs a warning.
            if (!viewModel.TrySelectAxis(request.Path))
            {
                _logger?.Warn($"轴资源上下文面板未能预选轴: {request.Path}");
            }

            // Title precedence is point scope, then DisplayName, then the plain label; a scope
            // with Key "P1" gives "点位轴控 - P1" even when DisplayName is set.
            string title = request.Source is KeyValuePair<string, IReadOnlyList<string>> pointScope
                ? $"点位轴控 - {pointScope.Key}"
                : string.IsNullOrWhiteSpace(request.DisplayName)
                    ? "轴控制"
                    : $"轴控制 - {request.DisplayName}";

            // Typed as FrameworkElement so the point-scope branch can replace it with the wrapping
            // grid.
            FrameworkElement content = new AxisCtrlView(viewModel);

            if (request.Source is KeyValuePair<string, IReadOnlyList<string>> contextPointScope)
            {
                content = CreatePointScopeContent(viewModel, content, contextPointScope.Key);
            }

            return new ResourceContextPanelDescriptor(title, content, 1120, 760);
        }

        private static FrameworkElement CreatePointScopeContent(
            AxisCtrlViewModel viewModel,
            FrameworkElement axisControl,
            string pointName)
        {
            // The grid shares the view model as DataContext, and the axis binding below also names
            // it as Source explicitly.
            var container = new Grid
            {
                DataContext = viewModel,
            };
            // Row 0 sizes to the banner and row 1 takes the remaining height for the axis control.
            container.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            container.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var banner = new Border
            {
                Margin = new Thickness(8, 8, 8, 0),
                Padding = new Thickness(12, 8, 12, 8),
                BorderThickness = new Thickness(1),
            };
            // SetResourceReference stores dynamic resource lookups by key, so the brushes come
            // from whatever resources are in scope at runtime.
            banner.SetResourceReference(Border.BackgroundProperty, "Brush.Bg.Card");
            banner.SetResourceReference(Border.BorderBrushProperty, "Brush.Border.Normal");

            var stack = new StackPanel();
            var title = new TextBlock
            {
                Text = $"正在编辑点位：{pointName}",
                FontWeight = FontWeights.SemiBold,
            };
            title.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Text.Primary");
            stack.Children.Add(title);

            var currentAxis = new TextBlock
            {
                Margin = new Thickness(0, 3, 0, 0),
            };
            currentAxis.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Text.Primary");
            // Shows the view model's SelectedAxisName inside the prompt text via StringFormat.
            currentAxis.SetBinding(TextBlock.TextProperty, new Binding("SelectedAxisName")
            {
                Source = viewModel,
                StringFormat = "当前准备写入轴：{0}",
            });
            stack.Children.Add(currentAxis);

            var description = new TextBlock
            {
                Margin = new Thickness(0, 3, 0, 0),
                Text = "轴控只用于移动当前轴；关闭后请回到预设页，在对应轴行点击“写入此轴”。不会批量写入该点位的其它轴。",
                TextWrapping = TextWrapping.Wrap,
            };
            description.SetResourceReference(TextBlock.ForegroundProperty, "Brush.Text.Secondary");
            stack.Children.Add(description);

            banner.Child = stack;
            Grid.SetRow(banner, 0);
            container.Children.Add(banner);

            // The AxisCtrlView passed in goes into the star row beneath the banner.
            Grid.SetRow(axisControl, 1);
            container.Children.Add(axisControl);
            return container;
        }
    }
}
