/*
 * Checks how production-history tree rows are built from run, cassette and unit records, and how
 * elapsed time becomes duration text.
 */
using Plugin.Platform.Analytics.Wpf.ViewModels;
using SDM.Plugin.SDK;
using Xunit;

namespace Plugin.Platform.Analytics.Tests;

public class ProductionHistoryTreeRowTests
{
    /// <summary>
    /// Fixed-offset start; row times are checked against LocalDateTime, so the tests hold in any
    /// machine time zone.
    /// </summary>
    private static readonly DateTimeOffset Start = new(2026, 3, 1, 8, 0, 0, TimeSpan.FromHours(8));

    [Fact]
    public void Run_row_keeps_missing_quantities_and_formats_recipe_times_and_duration()
    {
        // Null quantities must stay null on the row, not become zero; 4 minutes 7 seconds renders
        // as "04:07".
        var run = new ProductionRunHistorySummary("JOB-1", "WO-1", "LOT-1", "Wafer", "Etch", 3,
            25, null, 24, null, Start, Start.AddMinutes(4).AddSeconds(7), "Completed");
        var child = ProductionHistoryTreeRow.FromCassette("LP1", []);

        var row = ProductionHistoryTreeRow.FromRun(run, [child]);

        Assert.Equal("JOB-1", row.RecordLabel);
        Assert.Equal("Etch v3", row.RecipeText);
        Assert.Equal(25, row.PlannedQuantity);
        Assert.Null(row.CompletedQuantity);
        Assert.Null(row.DefectQuantity);
        Assert.Equal(Start.LocalDateTime, row.StartedAt);
        Assert.Equal(Start.AddMinutes(4).AddSeconds(7).LocalDateTime, row.EndedAt);
        Assert.Equal("04:07", row.DurationText);
        // The row keeps the given child instance.
        Assert.Same(child, Assert.Single(row.Children));
    }

    [Fact]
    public void Unit_and_cassette_rows_label_and_group()
    {
        // The padded lower-case port is trimmed and upper-cased, and slot 3 is zero-padded, giving
        // "LP1-03".
        var unit = ProductionHistoryTreeRow.FromUnit(
            new ProductionUnitHistoryDetail(" lp1 ", 3, Start, null, "OK"));
        Assert.Equal("LP1-03", unit.RecordLabel);
        Assert.Equal("OK", unit.Status);
        Assert.Empty(unit.Children);

        var cassette = ProductionHistoryTreeRow.FromCassette("LP1", [unit]);
        Assert.Equal("LP1", cassette.RecordLabel);
        Assert.Same(unit, Assert.Single(cassette.Children));
        // Cassette rows only group units, so they carry no times and an empty duration.
        Assert.Null(cassette.StartedAt);
        Assert.Null(cassette.EndedAt);
        Assert.Equal(string.Empty, cassette.DurationText);
    }

    [Fact]
    public void Duration_counts_total_hours_and_never_goes_negative()
    {
        var start = Start.DateTime;
        // Under an hour only minutes and seconds appear; 26 h 5 m 9 s shows total hours; an end
        // before the start clamps to "00:00".
        Assert.Equal("59:59", HistoryDuration.Format(start, start.AddMinutes(59).AddSeconds(59)));
        Assert.Equal("26:05:09", HistoryDuration.Format(start, start.AddHours(26).AddMinutes(5).AddSeconds(9)));
        Assert.Equal("00:00", HistoryDuration.Format(start, start.AddSeconds(-5)));
    }
}
