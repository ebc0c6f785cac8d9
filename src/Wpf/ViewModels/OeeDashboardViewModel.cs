/*
 * Exposes the OEE service's figures as formatted text for the dashboard and tells bindings to
 * re-read them when data or language changes. Every text property reads the service on each get
 * and falls back to 0 without a service, so the only state kept here is the subscriptions and the
 * throttle. OEE-change and language events both call Request on the throttle, which has
 * RefreshData as its callback; RefreshData then raises change notifications for every displayed
 * property. Dispose drops both subscriptions.
 */
using System;
using Prism.Events;
using SDM.Core.Abstractions;
using SDM.Core.Events;
using SDM.UI.Foundation.Localization;
using SDM.UI.Foundation.Mvvm;

namespace Plugin.Platform.Analytics.Wpf.ViewModels
{
    /// <summary>
    /// Analytics OEE dashboard view model.
    /// </summary>
    public sealed class OeeDashboardViewModel : ObservableObject, IDisposable
    {
        #region Fields

        private readonly IOeeService _oeeService;

        private readonly ILocalizationService _localizationService;

        private static readonly TimeSpan RefreshThrottleInterval = TimeSpan.FromSeconds(1);

        /// <summary>
        /// Built with the constructing thread's dispatcher and a one-second interval, so this view
        /// model should be created on the UI thread.
        /// </summary>
        private readonly ThrottledUiRefresh _refreshThrottle;

        private readonly IDisposable _oeeSubscription;

        private readonly IDisposable _languageSubscription;

        #endregion

        #region Constructor

        public OeeDashboardViewModel(IOeeService oeeService, ILocalizationService localizationService = null, IEventAggregator eventBus = null)
        {
            _oeeService = oeeService;
            _localizationService = localizationService;
            _refreshThrottle = new ThrottledUiRefresh(System.Windows.Threading.Dispatcher.CurrentDispatcher, RefreshThrottleInterval, RefreshData);
            // Without an OEE service there is no data to refresh, so only the language
            // subscription can exist; without an event aggregator both subscriptions stay null,
            // which Dispose tolerates.
            if (_oeeService != null)
            {
                _oeeSubscription = eventBus?.GetEvent<PubSubEvent<OeeDataChangedEvent>>()
                    .Subscribe(_ => _refreshThrottle.Request());
            }
            _languageSubscription = eventBus?.GetEvent<PubSubEvent<Language>>().Subscribe(language => OnLanguageChanged(null, language));
        }

        private void OnLanguageChanged(object sender, Language language) => _refreshThrottle.Request();

        #endregion

        #region Properties

        /// <summary>
        /// Re-read on each refresh, so a language change picks up the new localized text.
        /// </summary>
        public string EmptyStateText => GetText("Analytics.OeeEmpty", "当前没有可用的 OEE 数据源。");

        /// <summary>
        /// Percentages show up to two decimals: 87.456 gives "87.46%" and 50 gives "50%".
        /// </summary>
        public string OeeText => FormatPercent(_oeeService?.OeeValue ?? 0);

        public string AvailabilityText => FormatPercent(_oeeService?.Availability ?? 0);

        public string PerformanceText => FormatPercent(_oeeService?.Performance ?? 0);

        public string QualityText => FormatPercent(_oeeService?.Quality ?? 0);

        /// <summary>
        /// The "0.##" format drops trailing zeros: 12.5 shows as "12.5" and 12 as "12".
        /// </summary>
        public string GoodCountText => (_oeeService?.GoodCount ?? 0).ToString("0.##");

        public string TotalCountText => (_oeeService?.TotalCount ?? 0).ToString("0.##");

        /// <summary>
        /// Runtime always shows one decimal place: 3600 gives "3600.0".
        /// </summary>
        public string RuntimeText => (_oeeService?.RunTimeSec ?? 0).ToString("0.0");

        public bool HasOeeSource => _oeeService != null;

        #endregion

        #region Private Methods

        /// <summary>
        /// Falls back to the given default when there is no localization service or it returns
        /// null.
        /// </summary>
        private string GetText(string key, string defaultValue) => _localizationService?.GetText(key, defaultValue) ?? defaultValue;

        private static string FormatPercent(double value) => $"{value:0.##}%";

        /// <summary>
        /// Nothing is cached, so raising these names is what makes the view re-read the service
        /// values.
        /// </summary>
        private void RefreshData()
        {
            OnPropertyChanged(nameof(OeeText));
            OnPropertyChanged(nameof(AvailabilityText));
            OnPropertyChanged(nameof(PerformanceText));
            OnPropertyChanged(nameof(QualityText));
            OnPropertyChanged(nameof(GoodCountText));
            OnPropertyChanged(nameof(TotalCountText));
            OnPropertyChanged(nameof(RuntimeText));
            OnPropertyChanged(nameof(HasOeeSource));
            OnPropertyChanged(nameof(EmptyStateText));
        }

        public void Dispose()
        {
            _oeeSubscription?.Dispose();
            _languageSubscription?.Dispose();
        }

        #endregion
    }
}
