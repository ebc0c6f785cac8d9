/*
 * Chooses which of the three analytics modules to show, and what notice to display, each time
 * navigation lands on this view. OnNavigatedTo reads the equipment context, task ID, intent and
 * any date-range keys from the navigation parameters. It matches the task ID or intent against the
 * realtime and OEE targets and otherwise falls back to the production record module. SelectModule
 * sets the three visibility flags together, and the notice combines a localized template with the
 * equipment scope. The production and OEE child view models come in through the constructor and
 * are exposed unchanged for binding.
 */
using System;
using System.Linq;
using Prism.Navigation.Regions;
using SDM.Plugin.SDK.Exps;
using SDM.Plugin.SDK.Registration;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Mvvm;

namespace Plugin.Platform.Analytics.Wpf.ViewModels
{
    /// <summary>
    /// Analytics host view model.
    /// </summary>
    [Transient]
    public sealed class AnalyticsHostViewModel : ObservableObject, INavigationAware, IRegionAware
    {
        #region Fields

        private bool _isRealtimeVisible;

        private bool _isProductionRecordVisible;

        private bool _isOeeVisible;

        private string _contextNoticeText = string.Empty;

        #endregion

        #region Constructor

        public AnalyticsHostViewModel(ProductionRecordViewModel productionRecord, OeeDashboardViewModel oeeDashboard)
        {
            ProductionRecord = productionRecord;
            OeeDashboard = oeeDashboard;
        }

        #endregion

        #region Properties

        public ProductionRecordViewModel ProductionRecord { get; }

        public OeeDashboardViewModel OeeDashboard { get; }

        /// <summary>
        /// These flags are set only through SelectModule, so at most one is true after a
        /// navigation; all three are false before the first one.
        /// </summary>
        public bool IsRealtimeVisible
        {
            get => _isRealtimeVisible;
            private set => SetProperty(ref _isRealtimeVisible, value);
        }

        public bool IsProductionRecordVisible
        {
            get => _isProductionRecordVisible;
            private set => SetProperty(ref _isProductionRecordVisible, value);
        }

        public bool IsOeeVisible
        {
            get => _isOeeVisible;
            private set => SetProperty(ref _isOeeVisible, value);
        }

        /// <summary>
        /// Empty until the first navigation sets a notice.
        /// </summary>
        public string ContextNoticeText
        {
            get => _contextNoticeText;
            private set => SetProperty(ref _contextNoticeText, value);
        }

        #endregion

        #region Public Methods

        public void OnNavigatedTo(NavigationContext navigationContext)
        {
            var parameters = navigationContext.Parameters;
            // A missing key leaves its out value null. A missing or null context is replaced with
            // EqpObjectCtx.Empty, so the scope lookup below never reads through null.
            parameters.TryGetValue("equipmentContext", out EqpObjectCtx equipmentContext);
            parameters.TryGetValue("taskId", out string taskId);
            parameters.TryGetValue("intent", out string intent);
            equipmentContext = equipmentContext ?? EqpObjectCtx.Empty;
            // The scope is the context's most specific ID, or the localized whole-machine label
            // when that ID is blank.
            string scope = string.IsNullOrWhiteSpace(equipmentContext.MostSpecificId)
                ? Loc.T("Analytics.ScopeWholeMachine", "整机")
                : equipmentContext.MostSpecificId;
            // Any key named From, FromDate, To or ToDate, in any letter case, counts as a date
            // range whatever its value; it only changes which notice the production branch picks.
            bool hasDateRange = parameters.Any(pair =>
                string.Equals(pair.Key, "From", StringComparison.OrdinalIgnoreCase)
                || string.Equals(pair.Key, "FromDate", StringComparison.OrdinalIgnoreCase)
                || string.Equals(pair.Key, "To", StringComparison.OrdinalIgnoreCase)
                || string.Equals(pair.Key, "ToDate", StringComparison.OrdinalIgnoreCase));

            // Realtime is tested before OEE, so parameters matching both pick realtime. Comparison
            // ignores case, so an intent of "oeerecords" with no task ID still reaches the OEE
            // branch.
            if (Matches(taskId, intent, "Diagnose.RealtimeAnalysis", "RealtimeAnalysis"))
            {
                SelectModule(realtime: true);
                ContextNoticeText = string.Format(
                    Loc.T("Analytics.RealtimeScopeGapFormat", "对象 {0}：当前未接入实时趋势或时序分析能力。"),
                    scope);
            }
            else if (Matches(taskId, intent, "Records.OeeRecords", "OeeRecords"))
            {
                SelectModule(oee: true);
                ContextNoticeText = string.Format(
                    Loc.T("Analytics.OeeRecordsGapFormat", "对象 {0}：当前仅提供实时 OEE 指标，尚未提供历史 OEE 记录和时间筛选。"),
                    scope);
            }
            else
            {
                // Any unmatched or absent task ID and intent lands here, which makes production
                // the default module.
                SelectModule(production: true);
                ContextNoticeText = string.Format(
                    hasDateRange
                        ? Loc.T("Analytics.ProductionDateRangeGapFormat", "对象 {0}：当前仅提供生产快照，导航携带的历史时间范围暂不能应用。")
                        : Loc.T("Analytics.ProductionRecordsGapFormat", "对象 {0}：当前仅提供生产快照，尚未形成持久化生产记录。"),
                    scope);
            }
        }

        /// <summary>
        /// Returning true lets the region reuse this instance for every request, so OnNavigatedTo
        /// must recompute all of its state each time.
        /// </summary>
        public bool IsNavigationTarget(NavigationContext navigationContext) => true;

        /// <summary>
        /// Nothing is reset on leaving; the last module and notice stay until the next
        /// OnNavigatedTo.
        /// </summary>
        public void OnNavigatedFrom(NavigationContext navigationContext)
        {
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// The false defaults mean a call names only the module to show, and the other two are
        /// hidden.
        /// </summary>
        private void SelectModule(bool realtime = false, bool production = false, bool oee = false)
        {
            IsRealtimeVisible = realtime;
            IsProductionRecordVisible = production;
            IsOeeVisible = oee;
        }

        /// <summary>
        /// A match on either the task ID or the intent is enough; a null current value never equals
        /// a non-null target.
        /// </summary>
        private static bool Matches(string currentTaskId, string currentIntent, string taskId, string intent)
            => string.Equals(currentTaskId, taskId, StringComparison.OrdinalIgnoreCase)
               || string.Equals(currentIntent, intent, StringComparison.OrdinalIgnoreCase);

        #endregion
    }
}
