/*
 * Code-behind that initializes the production record view's XAML and, when given a view model,
 * sets it as DataContext for the bindings.
 */
using Plugin.Platform.Analytics.Wpf.ViewModels;
using SDM.UI.Foundation;

namespace Plugin.Platform.Analytics.Wpf.Views;

/// <summary>
/// Analytics production record view.
/// </summary>
public partial class ProductionRecordView : ThemedUserControl
{
    #region Constructor

    public ProductionRecordView()
    {
        InitializeComponent();
    }

    public ProductionRecordView(ProductionRecordViewModel viewModel) : this()
    {
        DataContext = viewModel;
    }

    #endregion
}
