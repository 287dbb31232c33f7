using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using OxyPlot;
using OxyPlot.SkiaSharp;
using Plugin.Platform.Motion.Wpf.ViewModels;

namespace Plugin.Platform.Motion.Wpf.Views;

/// <summary>轴控制视图：轴列表、选中轴状态与命令、参数调试面板。</summary>
public partial class AxisCtrlView : UserControl
{
    private readonly AxisCtrlViewModel _viewModel;
    // Held strongly: a PlotModel keeps only a weak reference to its attached view.
    private readonly ImagePlotView _plotView;
    private AxisParamDebugViewModel? _debugViewModel;

    public AxisCtrlView(AxisCtrlViewModel viewModel)
    {
        _viewModel = viewModel;
        InitializeComponent();
        DataContext = viewModel;
        _plotView = new ImagePlotView(PlotImage, PlotHost);
        Loaded += (_, _) => _viewModel.Activate();
        Unloaded += (_, _) => _viewModel.Deactivate();
        ParamDebugExpander.Expanded += (_, _) =>
        {
            _viewModel.EnsureParamDebugInitialized();
            // Starts the panel from where the axis stands now.
            _viewModel.ParamDebugViewModel?.UpdateCurrentPosition();
        };
        PlotHost.SizeChanged += (_, _) => _plotView.InvalidatePlot(false);
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        AttachDebugViewModel(_viewModel.ParamDebugViewModel);
    }

    /// <summary>Follows the debug view model, which is rebuilt on every axis selection.</summary>
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(AxisCtrlViewModel.ParamDebugViewModel)) return;
        AttachDebugViewModel(_viewModel.ParamDebugViewModel);
        if (ParamDebugExpander.IsExpanded) _viewModel.EnsureParamDebugInitialized();
    }

    private void AttachDebugViewModel(AxisParamDebugViewModel? debugViewModel)
    {
        if (_debugViewModel != null) _debugViewModel.PropertyChanged -= OnDebugViewModelPropertyChanged;
        _debugViewModel = debugViewModel;
        if (_debugViewModel != null) _debugViewModel.PropertyChanged += OnDebugViewModelPropertyChanged;
        _plotView.SetModel(_debugViewModel?.PlotModel);
    }

    /// <summary>RefreshTheme replaces the plot model; the view moves to the new one.</summary>
    private void OnDebugViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(AxisParamDebugViewModel.PlotModel)) _plotView.SetModel(_debugViewModel?.PlotModel);
    }

    /// <summary>
    /// Minimal OxyPlot view: each invalidation queues one render of the attached model to a PNG
    /// (OxyPlot.SkiaSharp) that is shown in a WPF <see cref="Image"/>. No interaction.
    /// </summary>
    private sealed class ImagePlotView(Image image, FrameworkElement host) : IPlotView
    {
        private PlotModel? _model;
        private bool _renderQueued;

        public PlotModel? ActualModel => _model;
        Model? IView.ActualModel => _model;
        public IController? ActualController => null;
        public OxyRect ClientArea => new(0, 0, host.ActualWidth, host.ActualHeight);

        /// <summary>Detaches from the previous model, attaches to the new one and redraws.</summary>
        public void SetModel(PlotModel? model)
        {
            if (ReferenceEquals(model, _model)) return;
            if (_model != null) ((IPlotModel)_model).AttachPlotView(null);
            _model = model;
            if (_model != null) ((IPlotModel)_model).AttachPlotView(this);
            InvalidatePlot(true);
        }

        /// <summary>Coalesces invalidations into one render on the dispatcher.</summary>
        public void InvalidatePlot(bool updateData = true)
        {
            if (_renderQueued) return;
            _renderQueued = true;
            image.Dispatcher.BeginInvoke(DispatcherPriority.Background, Render);
        }

        private void Render()
        {
            _renderQueued = false;
            if (_model == null) { image.Source = null; return; }
            int width = (int)host.ActualWidth, height = (int)host.ActualHeight;
            if (width <= 0 || height <= 0) return; // not laid out yet; SizeChanged redraws
            using var stream = new MemoryStream();
            // Export updates the model's data before rendering.
            new PngExporter { Width = width, Height = height }.Export(_model, stream);
            stream.Position = 0;
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            bitmap.Freeze();
            image.Source = bitmap;
        }

        public void HideTracker() { }
        public void ShowTracker(TrackerHitResult trackerHitResult) { }
        public void HideZoomRectangle() { }
        public void ShowZoomRectangle(OxyRect rectangle) { }
        public void SetCursorType(CursorType cursorType) { }
        public void SetClipboardText(string text) { }
    }
}
