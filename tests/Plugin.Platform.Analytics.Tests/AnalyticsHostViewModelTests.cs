/*
 * Checks how the analytics host view model reads navigation parameters: which single panel it
 * shows and what context notice it builds. Each case fills a NavigationParameters, builds a host
 * with null dependencies and calls OnNavigatedTo once. It then reads only the three visibility
 * flags or ContextNoticeText.
 */
using Plugin.Platform.Analytics.Wpf.ViewModels;
using Prism.Navigation.Regions;
using SDM.Plugin.SDK.Exps;
using Xunit;

namespace Plugin.Platform.Analytics.Tests;

public class AnalyticsHostViewModelTests
{
    // The panel view models need a WPF dispatcher, so the host is tested without them.
    private static AnalyticsHostViewModel Navigate(params (string Key, object Value)[] parameters)
    {
        var navigation = new NavigationParameters();
        foreach (var (key, value) in parameters) navigation.Add(key, value);
        var host = new AnalyticsHostViewModel(null!, null!);
        host.OnNavigatedTo(new NavigationContext(navigation));
        return host;
    }

    /// <summary>
    /// The mixed-case values expect task id and intent to match regardless of case. An unknown task
    /// id, or a key the host does not read, is expected to leave the production panel as the
    /// fallback.
    /// </summary>
    [Theory]
    [InlineData("taskId", "records.oeerecords", "oee")]
    [InlineData("intent", "REALTIMEANALYSIS", "realtime")]
    [InlineData("taskId", "Unknown.Task", "production")]
    [InlineData("other", "x", "production")]
    public void Task_id_or_intent_selects_exactly_one_panel(string key, string value, string panel)
    {
        var host = Navigate((key, value));

        Assert.Equal(panel == "realtime", host.IsRealtimeVisible);
        Assert.Equal(panel == "production", host.IsProductionRecordVisible);
        Assert.Equal(panel == "oee", host.IsOeeVisible);
    }

    [Fact]
    public void Notice_names_the_scope_and_words_date_ranges()
    {
        Assert.Contains("EFEM.LP1", Navigate(("equipmentContext", new EqpObjectCtx("EFEM.LP1"))).ContextNoticeText);
        // An id of only spaces counts as no id, so the notice opens with the whole-machine wording
        // instead of echoing the blanks.
        Assert.StartsWith("对象 整机：", Navigate(("equipmentContext", new EqpObjectCtx("  "))).ContextNoticeText);

        var plain = Navigate(("taskId", "Records.ProductionRecords")).ContextNoticeText;
        // With no equipment context and no dates, the notice is exactly the whole-machine prefix
        // plus a fixed sentence about having only a production snapshot.
        Assert.Equal("对象 整机：当前仅提供生产快照，尚未形成持久化生产记录。", plain);
        // These four spellings, in different cases, each add the sentence saying that a history
        // time range cannot be applied yet.
        foreach (var dateKey in new[] { "from", "FromDate", "TO", "toDate" })
            Assert.Contains("历史时间范围暂不能应用", Navigate((dateKey, DateTime.Today)).ContextNoticeText);
    }
}
