/*
 * Code-behind for the analytics host view; the view-model constructor sets the view model as
 * DataContext.
 */
using Plugin.Platform.Analytics.Wpf.ViewModels;
using SDM.UI.Foundation;

namespace Plugin.Platform.Analytics.Wpf.Views;

public partial class AnalyticsHostView : ThemedUserControl
{
    public AnalyticsHostView() => InitializeComponent();

    public AnalyticsHostView(AnalyticsHostViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }
}
