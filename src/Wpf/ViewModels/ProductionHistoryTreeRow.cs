/*
 * Builds read-only rows for a production-history tree: run rows hold child rows, cassette rows
 * group sheet rows under a load-port label, and unit rows carry a label, times and result.
 * HistoryDuration turns times into elapsed-time text.
 */
using SDM.Plugin.SDK;

namespace Plugin.Platform.Analytics.Wpf.ViewModels;

public sealed class ProductionHistoryTreeRow
{
    /// <summary>
    /// With a private constructor and private init setters, rows come only from the factories and
    /// never change afterwards.
    /// </summary>
    private ProductionHistoryTreeRow() { }

    public string RecordLabel { get; private init; } = string.Empty;
    public string WorkOrderId { get; private init; } = string.Empty;
    public string LotId { get; private init; } = string.Empty;
    public string ProductName { get; private init; } = string.Empty;
    public string RecipeText { get; private init; } = string.Empty;
    public int? PlannedQuantity { get; private init; }
    public int? CompletedQuantity { get; private init; }
    public int? GoodQuantity { get; private init; }
    public int? DefectQuantity { get; private init; }
    public DateTime? StartedAt { get; private init; }
    public DateTime? EndedAt { get; private init; }
    public string DurationText { get; private init; } = string.Empty;
    public string Status { get; private init; } = string.Empty;
    public IReadOnlyList<ProductionHistoryTreeRow> Children { get; private init; }
        = [];

    /// <summary>
    /// RecipeText joins name and version, e.g. "Etch" and 3 give "Etch v3"; times become local, and
    /// a missing end measures up to now.
    /// </summary>
    public static ProductionHistoryTreeRow FromRun(
        ProductionRunHistorySummary source,
        IReadOnlyList<ProductionHistoryTreeRow> children) => new()
    {
        RecordLabel = source.JobId,
        WorkOrderId = source.WorkOrderId,
        LotId = source.LotId,
        ProductName = source.ProductName,
        RecipeText = $"{source.RecipeName} v{source.RecipeVersionNo}",
        PlannedQuantity = source.PlannedQuantity,
        CompletedQuantity = source.CompletedQuantity,
        GoodQuantity = source.GoodQuantity,
        DefectQuantity = source.DefectQuantity,
        StartedAt = source.StartedAt.LocalDateTime,
        EndedAt = source.EndedAt?.LocalDateTime,
        DurationText = HistoryDuration.Format(
            source.StartedAt.LocalDateTime,
            source.EndedAt?.LocalDateTime),
        Status = source.Status,
        Children = children
    };

    /// <summary>
    /// Label is the trimmed, upper-cased port key plus a two-digit slot, e.g. " lp1 " and slot 3
    /// give "LP1-03".
    /// </summary>
    public static ProductionHistoryTreeRow FromUnit(ProductionUnitHistoryDetail source)
    {
        var startedAt = source.StartedAt.LocalDateTime;
        DateTime? endedAt = source.EndedAt?.LocalDateTime;
        return new ProductionHistoryTreeRow
        {
            RecordLabel =
                $"{source.LoadPortKey.Trim().ToUpperInvariant()}-{source.SlotNo:D2}",
            StartedAt = startedAt,
            EndedAt = endedAt,
            DurationText = HistoryDuration.Format(startedAt, endedAt),
            Status = source.Result
        };
    }

    public static ProductionHistoryTreeRow FromCassette(
        string loadPortKey,
        IReadOnlyList<ProductionHistoryTreeRow> sheets) => new()
    {
        RecordLabel = loadPortKey,
        Children = sheets
    };
}

internal static class HistoryDuration
{
    public static string Format(
        DateTime startedAt,
        DateTime? endedAt)
    {
        // An open run measures to the current time, and a negative span, such as an end before its
        // start, is clamped to zero.
        TimeSpan duration = (endedAt ?? DateTime.Now) - startedAt;
        if (duration < TimeSpan.Zero)
            duration = TimeSpan.Zero;
        // Hours come from TotalHours so they can pass 24, e.g. 26h 5m 3s gives "26:05:03"; under
        // an hour, 45m 7s gives "45:07".
        return duration.TotalHours >= 1
            ? $"{(int)duration.TotalHours:D2}:{duration.Minutes:D2}:{duration.Seconds:D2}"
            : $"{duration.Minutes:D2}:{duration.Seconds:D2}";
    }
}
