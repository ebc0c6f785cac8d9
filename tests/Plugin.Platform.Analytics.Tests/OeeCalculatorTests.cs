/*
 * Checks the OEE formulas and their guards on OeeCalculator, using init-only inputs and no service
 * around it. In the expected values, availability, performance and quality are percentages, and
 * OEE is their product rounded to two decimals.
 */
using Xunit;

namespace Plugin.Platform.Analytics.Tests;

public class OeeCalculatorTests
{
    [Fact]
    public void Factors_and_oee_follow_the_formulas()
    {
        var calc = new OeeCalculator
        {
            PlannedTimeMin = 480, IdealCycleTimeSec = 2, RunTimeSec = 3600,
            AlarmTimeSec = 1000, StopTimeSec = 500, WaitTimeSec = 300,
            GoodCount = 1539, DefectCount = 81
        };

        // Planned time is 480 min, or 28800 s. Taking out the alarm, stop and wait times
        // (1000+500+300=1800 s) leaves 27000 s, and 27000/28800 gives 93.75. Performance is 2 s ×
        // 1620 parts = 3240 s over 3600 s of run time, giving 90. Quality is 1539/1620, giving 95.
        Assert.Equal(93.75, calc.Availability);
        Assert.Equal(90, calc.Performance);
        Assert.Equal(95, calc.Quality);
        // 0.9375 × 0.90 × 0.95 = 0.8015625, so 80.16 after rounding.
        Assert.Equal(80.16, calc.OeeValue);
    }

    [Fact]
    public void Guards_give_zero_or_cap_at_one_hundred()
    {
        Assert.Equal(0, new OeeCalculator { PlannedTimeMin = 0 }.Availability);
        Assert.Equal(0, new OeeCalculator { PlannedTimeMin = -5 }.Availability);
        // One planned minute is 60 s, and 120 s of alarm pushes availability below zero, but the
        // result is held at 0.
        Assert.Equal(0, new OeeCalculator { PlannedTimeMin = 1, AlarmTimeSec = 120 }.Availability);
        Assert.Equal(100, new OeeCalculator().Availability);

        // With no run time, performance is 0 instead of dividing by zero. A zero ideal cycle time
        // also gives 0.
        Assert.Equal(0, new OeeCalculator { GoodCount = 10 }.Performance);
        Assert.Equal(0, new OeeCalculator { RunTimeSec = 10, IdealCycleTimeSec = 0, GoodCount = 10 }.Performance);
        // With the default ideal cycle time, 50 parts in 10 s of run time is expected to be held
        // at 100.
        Assert.Equal(100, new OeeCalculator { RunTimeSec = 10, GoodCount = 50 }.Performance);

        // With no good or defect parts, quality has no denominator and gives 0, and OEE falls to 0
        // along with it.
        var noParts = new OeeCalculator { RunTimeSec = 10 };
        Assert.Equal(0, noParts.Quality);
        Assert.Equal(0, noParts.OeeValue);
    }
}
