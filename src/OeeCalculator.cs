using System;

namespace Plugin.Platform.Analytics;

/// <summary>
/// OEE（Overall Equipment Effectiveness）计算器。
/// 公式：OEE = Availability × Performance × Quality
///
/// 注意：Availability 采用「时间可用率」（计入 Alarm/Stop/Wait）而非
/// ISO 22400 的「设备可用率」；OEE 不含能效（无能效指标），直接为
/// 三因子乘积除以 10000（归一化 0-1）后与 100 连乘得到百分比。
/// </summary>
public class OeeCalculator
{
    /// <summary>当班计划生产时长(分钟)</summary>
    public double PlannedTimeMin { get; set; } = 480.0;

    /// <summary>理想节拍(秒/件)</summary>
    public double IdealCycleTimeSec { get; set; } = 1.0;

    /// <summary>累计运行时长(秒)</summary>
    public double RunTimeSec { get; set; }

    /// <summary>累计等待时长(秒)</summary>
    public double WaitTimeSec { get; set; }

    /// <summary>累计停机时长(秒)</summary>
    public double StopTimeSec { get; set; }

    /// <summary>累计故障时长(秒)</summary>
    public double AlarmTimeSec { get; set; }

    /// <summary>累计良品数量</summary>
    public double GoodCount { get; set; }

    /// <summary>累计不良品数量</summary>
    public double DefectCount { get; set; }

    /// <summary>累计总数量 = 良品 + 不良品</summary>
    public double TotalCount => GoodCount + DefectCount;

    /// <summary>
    /// 时间可用率(%) = (计划时长 - 故障时长 - 停机时长 - 等待时长) / 计划时长 × 100
    ///
    /// 三类宏观状态全部计入损耗：Alarm(故障) + Stop(停机) + Wait(等待)。
    ///
    /// 与 ISO 22400「设备可用率」的差异：本指标以计划时长为分母，
    /// 不区分「计划停机」与「非计划停机」。
    /// </summary>
    public double Availability
    {
        get
        {
            // A zero or negative plan gives 0 instead of dividing by zero.
            if (PlannedTimeMin <= 0) return 0;
            double plannedSec = PlannedTimeMin * 60.0;
            // 分子 = PlannedTime - AlarmTime - StopTime - WaitTime
            double lostSec = AlarmTimeSec + StopTimeSec + WaitTimeSec;
            // Losses above the plan floor at zero. Example: plan 480 min = 28800 s, losses 1800 s,
            // 27000 / 28800 = 93.75%.
            double actualSec = Math.Max(0, plannedSec - lostSec);
            return Clamp(actualSec / plannedSec * 100.0);
        }
    }

    /// <summary>
    /// 性能比(%) = (总数量 / (运行时长 / 理想节拍)) × 100
    /// </summary>
    public double Performance
    {
        get
        {
            // Without run time or a positive ideal cycle no ideal count exists, so the result is
            // 0.
            if (RunTimeSec <= 0 || IdealCycleTimeSec <= 0) return 0;
            double idealCount = RunTimeSec / IdealCycleTimeSec;
            if (idealCount <= 0) return 0;
            // Output above ideal is capped at 100. Example: 3600 s run at 2 s/part gives 1800
            // ideal; 1620 parts is 90%.
            return Clamp(TotalCount / idealCount * 100.0);
        }
    }

    /// <summary>
    /// 良率(%) = 良品数量 / 总数量 × 100
    /// </summary>
    public double Quality
    {
        get
        {
            // With no parts counted, quality is 0 rather than NaN.
            if (TotalCount <= 0) return 0;
            return Clamp(GoodCount / TotalCount * 100.0);
        }
    }

    /// <summary>
    /// OEE 值(%) = Availability × Performance × Quality / 10000
    /// 三因子各为 0-100 的百分比，除以 10000 后结果仍为 0-100 的百分比。
    /// </summary>
    public double OeeValue => Clamp(Availability * Performance * Quality / 10000.0);

    /// <summary>
    /// 将百分比钳制在 [0, 100] 范围内并四舍五入到 2 位小数。
    /// NaN / Infinity 输入返回 0。
    /// </summary>
    private static double Clamp(double value)
    {
        // Guards against non-finite input so OEE and the factors always stay in [0, 100].
        if (double.IsNaN(value) || double.IsInfinity(value)) return 0;
        return Math.Round(Math.Max(0, Math.Min(100, value)), 2);
    }
}
