/*
 * Keeps a live snapshot of the current production run and a queried history of past runs for the
 * production record view. The snapshot, CurrentRecord, is rebuilt by RefreshCurrentData from the
 * OEE counters, the device tree name and the run projection. Equipment-state, OEE, language and
 * run-change events all feed one refresh throttle that calls it back. RefreshHistoryAsync runs at
 * construction and on RefreshCommand: it queries runs in the chosen date range and filters,
 * fetches each run's units, and rebuilds HistoryRuns as run rows with per-load-port children.
 * Dispose detaches the three subscriptions and the Changed handler.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Prism.Events;
using SDM.Core.Abstractions;
using SDM.Core.Events;
using SDM.Equipment.Events;
using SDM.Equipment.Parts;
using SDM.Plugin.SDK;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Mvvm;

namespace Plugin.Platform.Analytics.Wpf.ViewModels
{
    /// <summary>
    /// Analytics production record view model.
    /// </summary>
    public sealed class ProductionRecordViewModel : ObservableObject, IDisposable
    {
        #region Fields

        private readonly IDevicePartTree _deviceTree;

        private readonly IOeeService _oeeService;

        private readonly ILogService _logger;

        private readonly ILocalizationService _localizationService;

        private readonly IProductionRunProjectionSource _productionRuns;

        private readonly IProductionHistoryQueryService _historyQuery;

        private static readonly TimeSpan RefreshThrottleInterval = TimeSpan.FromSeconds(1);

        private readonly ThrottledUiRefresh _refreshThrottle;

        private readonly IDisposable _oeeSubscription;

        private readonly IDisposable _runtimeSubscription;

        private readonly IDisposable _languageSubscription;

        /// <summary>
        /// While true, blocks overlapping queries and disables RefreshCommand.
        /// </summary>
        private bool _isHistoryLoading;
        /// <summary>
        /// Becomes true after the first query ends, on success or failure, and switches
        /// EmptyHistoryText to the no-results text.
        /// </summary>
        private bool _hasQueriedHistory;
        /// <summary>
        /// The filter window defaults to the last seven days through today; RefreshHistoryAsync
        /// turns these whole days into a half-open range.
        /// </summary>
        private DateTime _fromDate = DateTime.Today.AddDays(-7);
        private DateTime _toDate = DateTime.Today;
        private string _lotFilter = string.Empty;
        private string _jobFilter = string.Empty;
        private string _historyStatusText = string.Empty;

        #endregion

        #region Constructor

        public ProductionRecordViewModel(
            IDevicePartTree deviceTree,
            IOeeService oeeService,
            ILogService logger,
            ILocalizationService localizationService = null,
            IEventAggregator eventBus = null,
            IProductionRunProjectionSource productionRuns = null,
            IProductionHistoryQueryService historyQuery = null)
        {
            _deviceTree = deviceTree;
            _oeeService = oeeService;
            _logger = logger;
            _localizationService = localizationService;
            _productionRuns = productionRuns;
            _historyQuery = historyQuery;
            // The throttle gets the constructing thread's dispatcher and RefreshCurrentData as its
            // callback, so this view model should be built on the UI thread.
            _refreshThrottle = new ThrottledUiRefresh(System.Windows.Threading.Dispatcher.CurrentDispatcher, RefreshThrottleInterval, RefreshCurrentData);
            CurrentRecord = new ProductionRecordItem();
            HistoryRuns = new ObservableCollection<ProductionHistoryTreeRow>();
            // The command can run only when a history service exists and no query is in progress;
            // the async work is started without being awaited.
            RefreshCommand = new RelayCommand(_ => AsyncUi.FireAndForget(RefreshHistoryAsync, "ProductionHistory.Refresh"), _ => !_isHistoryLoading && _historyQuery != null);
            if (_productionRuns != null)
                _productionRuns.Changed += OnProductionRunChanged;
            // Each subscription is made only when its data source exists, and all of them stay
            // null without an event aggregator, which Dispose tolerates.
            if (_deviceTree != null)
                _runtimeSubscription = eventBus?.GetEvent<PubSubEvent<EqpStateChangedEvent>>().Subscribe(_ => _refreshThrottle.Request());
            if (_oeeService != null)
            {
                _oeeSubscription = eventBus?.GetEvent<PubSubEvent<OeeDataChangedEvent>>()
                    .Subscribe(_ => _refreshThrottle.Request());
            }
            _languageSubscription = eventBus?.GetEvent<PubSubEvent<Language>>().Subscribe(language => OnLanguageChanged(null, language));
            // Without a history service this no-service message is never replaced, because no
            // query runs.
            HistoryStatusText = _historyQuery == null
                ? "未接入生产历史查询服务。"
                : "正在加载生产历史…";
            // Fills CurrentRecord once, so the view has a snapshot before any event arrives.
            RefreshCurrentData();
            if (_historyQuery != null)
                AsyncUi.FireAndForget(RefreshHistoryAsync, "ProductionHistory.InitialLoad");
        }

        #endregion

        #region Public Properties

        public ProductionRecordItem CurrentRecord { get; }

        public ObservableCollection<ProductionHistoryTreeRow> HistoryRuns { get; }

        public ICommand RefreshCommand { get; }

        /// <summary>
        /// A run counts as current only while the projection supplies a non-blank job ID.
        /// </summary>
        public bool HasCurrentRun => !string.IsNullOrWhiteSpace(CurrentRecord.JobId);
        public bool HasHistoryRecords => HistoryRuns.Count > 0;
        public DateTime FromDate
        {
            get => _fromDate;
            set => SetProperty(ref _fromDate, value);
        }
        public DateTime ToDate
        {
            get => _toDate;
            set => SetProperty(ref _toDate, value);
        }
        public string LotFilter
        {
            get => _lotFilter;
            set => SetProperty(ref _lotFilter, value);
        }
        public string JobFilter
        {
            get => _jobFilter;
            set => SetProperty(ref _jobFilter, value);
        }
        public string HistoryStatusText
        {
            get => _historyStatusText;
            private set => SetProperty(ref _historyStatusText, value);
        }
        public string CurrentStatusText => HasCurrentRun
            ? $"{CurrentRecord.JobStatus}  ·  {CurrentRecord.JobId}"
            : "未运行";
        public string CurrentCountsText => $"总数 {CurrentRecord.TotalCount:0}  良品 {CurrentRecord.GoodCount:0}  不良 {CurrentRecord.DefectCount:0}";
        /// <summary>
        /// Before the first query finishes, the text depends on whether a history service exists.
        /// Afterwards, an empty HistoryRuns means either nothing matched or the query failed.
        /// </summary>
        public string EmptyHistoryText => !_hasQueriedHistory
            ? _historyQuery == null ? "未接入生产历史查询服务。" : "正在加载生产历史…"
            : "所选条件内没有生产记录。";
        void OnRuntimeChanged(object sender, EventArgs e) => _refreshThrottle.Request();
        /// <summary>
        /// Also raises EmptyHistoryText directly, because RefreshCurrentData does not notify it.
        /// </summary>
        private void OnLanguageChanged(object sender, Language language)
        {
            _refreshThrottle.Request();
            OnPropertyChanged(nameof(EmptyHistoryText));
        }
        private void RefreshCurrentData()
        {
            var equipmentName = TryGetEquipmentName();
            // A blank or unavailable name falls back to the localized default device label.
            if (string.IsNullOrWhiteSpace(equipmentName)) equipmentName = GetText("Analytics.DefaultDeviceName", "当前设备");
            var good = _oeeService?.GoodCount ?? 0;
            var total = _oeeService?.TotalCount ?? 0;
            var projection = _productionRuns?.Current;
            CurrentRecord.SnapshotTime = DateTime.Now;
            CurrentRecord.DeviceName = equipmentName;
            CurrentRecord.TotalCount = total;
            CurrentRecord.GoodCount = good;
            // Defects are total minus good, clamped at zero: 50 total and 45 good gives 5, while
            // 40 total and 45 good gives 0 rather than -5.
            CurrentRecord.DefectCount = Math.Max(0, total - good);
            CurrentRecord.OeeValue = _oeeService?.OeeValue ?? 0;
            // A zero or negative total gives a yield rate of 0 instead of dividing by zero.
            CurrentRecord.YieldRate = total <= 0 ? 0 : good / total * 100;
            // With no projection source or no current run, the job fields become empty strings,
            // which makes HasCurrentRun false.
            CurrentRecord.JobId = projection?.JobId ?? string.Empty;
            CurrentRecord.CorrelationId = projection?.CorrelationId ?? string.Empty;
            CurrentRecord.JobStatus = projection?.JobStatus ?? string.Empty;
            // CurrentRecord stays the same instance throughout, so the texts derived from it on
            // this view model must be raised explicitly after its fields change.
            OnPropertyChanged(nameof(HasCurrentRun));
            OnPropertyChanged(nameof(CurrentStatusText));
            OnPropertyChanged(nameof(CurrentCountsText));
        }
        private async Task RefreshHistoryAsync()
        {
            // A second call made while a query is loading returns here and does nothing.
            if (_historyQuery == null || _isHistoryLoading) return;
            _isHistoryLoading = true;
            ((RelayCommand)RefreshCommand).RaiseCanExecuteChanged();
            HistoryStatusText = "正在查询生产历史…";
            try
            {
                var from = new DateTimeOffset(FromDate.Date);
                // Moves the end to midnight after ToDate so that whole day is included: the same
                // day D for both gives D 00:00 up to D+1 00:00.
                var to = new DateTimeOffset(ToDate.Date.AddDays(1));
                // ToDate one day before FromDate makes to equal from, so that case is also
                // rejected. The previous HistoryRuns is kept, and the finally block still clears
                // the loading flag.
                if (to <= from) { HistoryStatusText = "结束日期必须晚于开始日期。"; return; }
                var result = await _historyQuery.QueryRunsAsync(new ProductionHistoryQuery(from, to, NormalizeFilter(LotFilter), NormalizeFilter(JobFilter), null, 500));
                // Rows are gathered locally and copied into HistoryRuns only after every run's
                // unit query has completed, so the bound collection changes in one pass.
                var rows = new List<ProductionHistoryTreeRow>();
                int unitCount = 0;
                // Runs are ordered newest start first, and each run's units are fetched in turn,
                // one awaited query per run.
                foreach (var item in result.OrderByDescending(x => x.StartedAt))
                {
                    var units = await _historyQuery.GetUnitsAsync(item.JobId);
                    // Units are grouped by their trimmed, upper-cased load port key, so " lp1" and
                    // "LP1" share one cassette row. Groups are sorted by key, and the units within
                    // each by slot number.
                    var children = units.GroupBy(unit => unit.LoadPortKey.Trim().ToUpperInvariant(), StringComparer.OrdinalIgnoreCase).OrderBy(g => g.Key)
                        .Select(g => ProductionHistoryTreeRow.FromCassette(g.Key, g.OrderBy(x => x.SlotNo).Select(ProductionHistoryTreeRow.FromUnit).ToArray())).ToArray();
                    unitCount += units.Count;
                    rows.Add(ProductionHistoryTreeRow.FromRun(item, children));
                }
                HistoryRuns.Clear();
                foreach (var row in rows) HistoryRuns.Add(row);
                _hasQueriedHistory = true;
                OnPropertyChanged(nameof(HasHistoryRecords));
                OnPropertyChanged(nameof(EmptyHistoryText));
                HistoryStatusText = $"已加载 {HistoryRuns.Count} 个批次、{unitCount} 片记录。";
                _logger.Debug($"生产历史查询完成，批次数={HistoryRuns.Count}，片数={unitCount}");
            }
            catch (Exception ex)
            {
                // A failure in the run query or in any unit query empties the list and marks
                // history as queried, so the no-results text appears alongside the failure status.
                HistoryRuns.Clear();
                _hasQueriedHistory = true;
                OnPropertyChanged(nameof(HasHistoryRecords));
                OnPropertyChanged(nameof(EmptyHistoryText));
                HistoryStatusText = "生产历史查询失败：" + ex.Message;
                _logger.Error("生产历史查询失败", ex);
            }
            finally
            {
                // Runs after success, failure and the date-range return alike, re-enabling the
                // command.
                _isHistoryLoading = false;
                ((RelayCommand)RefreshCommand).RaiseCanExecuteChanged();
            }
        }
        /// <summary>
        /// Null or whitespace filters become null and others are trimmed, so "  L01 " becomes
        /// "L01".
        /// </summary>
        private static string NormalizeFilter(string value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        private string GetText(string key, string defaultValue) => _localizationService?.GetText(key, defaultValue) ?? defaultValue;

        private string TryGetEquipmentName()
        {
            // No device tree means no name, and an InvalidOperationException from reading Current
            // is treated the same way; the caller then uses the default label.
            if (_deviceTree == null)
                return null;
            try
            {
                return _deviceTree.Current.Name;
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        #endregion

        /// <summary>
        /// Only requests a throttled refresh; the projection argument is not used, and
        /// RefreshCurrentData reads Current again.
        /// </summary>
        private void OnProductionRunChanged(object sender, ProductionRunProjection projection) => _refreshThrottle.Request();

        public void Dispose()
        {
            _oeeSubscription?.Dispose();
            _runtimeSubscription?.Dispose();
            _languageSubscription?.Dispose();
            // This plain event handler must be removed by hand, since the event's source holds a
            // delegate that keeps this instance reachable.
            if (_productionRuns != null) _productionRuns.Changed -= OnProductionRunChanged;
        }
    }
}
