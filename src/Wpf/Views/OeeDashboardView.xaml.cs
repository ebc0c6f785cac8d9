/*
 * Keeps RootLayout as wide as the nearest laid-out ContentPresenter above it, less RootLayout's
 * horizontal margins. On Loaded it finds that presenter, listens for width changes and applies the
 * current width. On Unloaded it stops listening and forgets the presenter, so a later load
 * searches again.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Plugin.Platform.Analytics.Wpf.ViewModels;
using SDM.UI.Foundation;

namespace Plugin.Platform.Analytics.Wpf.Views;

/// <summary>
/// Analytics OEE dashboard view.
/// </summary>
public partial class OeeDashboardView : ThemedUserControl
{
    private FrameworkElement _widthSource;

    #region Constructor

    public OeeDashboardView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    public OeeDashboardView(OeeDashboardViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }

    #endregion

    #region Private Methods

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _widthSource = FindWidthSource();
        if (_widthSource == null)
        {
            return;
        }
        _widthSource.SizeChanged += OnWidthSourceSizeChanged;
        ApplyHostWidth(_widthSource.ActualWidth);
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_widthSource != null)
        {
            _widthSource.SizeChanged -= OnWidthSourceSizeChanged;
            _widthSource = null;
        }
    }

    private void OnWidthSourceSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (e.WidthChanged)
        {
            ApplyHostWidth(e.NewSize.Width);
        }
    }

    private static FrameworkElement FindWidthSource(DependencyObject from)
    {
        // Skips presenters with an ActualWidth of 1 or less and returns null if none qualifies,
        // which leaves the XAML width unchanged.
        for (DependencyObject parent = System.Windows.Media.VisualTreeHelper.GetParent(from);
             parent != null;
             parent = System.Windows.Media.VisualTreeHelper.GetParent(parent))
        {
            if (parent is ContentPresenter presenter && presenter.ActualWidth > 1)
            {
                return presenter;
            }
        }
        return null;
    }

    private FrameworkElement FindWidthSource() => FindWidthSource(this);

    private void ApplyHostWidth(double width)
    {
        // A width of 1 or less, or one that is NaN or infinite, is ignored and the previous width
        // is kept.
        if (width <= 1 || double.IsNaN(width) || double.IsInfinity(width))
        {
            return;
        }
        // An 800-wide presenter with margins of 16 on each side gives 768; the clamp stops the
        // width from going negative.
        RootLayout.Width = Math.Max(0, width - RootLayout.Margin.Left - RootLayout.Margin.Right);
    }

    #endregion
}
