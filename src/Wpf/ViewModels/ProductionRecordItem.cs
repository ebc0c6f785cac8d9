/*
 * Holds one production record as a bindable row of device, snapshot time, counts, OEE, yield and
 * job identifiers, with every property passing its assignment to the base SetProperty along with a
 * reference to its own backing field.
 */
using SDM.UI.Foundation.Mvvm;

namespace Plugin.Platform.Analytics.Wpf.ViewModels;

public sealed class ProductionRecordItem : ObservableObject
{
    /// <summary>
    /// Until set, strings read as empty rather than null, numbers as zero and SnapshotTime as
    /// DateTime.MinValue.
    /// </summary>
    private DateTime _snapshotTime;
    private string _deviceName = string.Empty;
    private double _totalCount;
    private double _goodCount;
    private double _defectCount;
    private double _oeeValue;
    private double _yieldRate;
    private string _jobId = string.Empty;
    private string _correlationId = string.Empty;
    private string _jobStatus = string.Empty;

    public DateTime SnapshotTime { get => _snapshotTime; set => SetProperty(ref _snapshotTime, value); }
    public string DeviceName { get => _deviceName; set => SetProperty(ref _deviceName, value); }
    public double TotalCount { get => _totalCount; set => SetProperty(ref _totalCount, value); }
    public double GoodCount { get => _goodCount; set => SetProperty(ref _goodCount, value); }
    public double DefectCount { get => _defectCount; set => SetProperty(ref _defectCount, value); }
    /// <summary>
    /// OEE and yield are stored as given; nothing here derives them from the three counts.
    /// </summary>
    public double OeeValue { get => _oeeValue; set => SetProperty(ref _oeeValue, value); }
    public double YieldRate { get => _yieldRate; set => SetProperty(ref _yieldRate, value); }
    public string JobId { get => _jobId; set => SetProperty(ref _jobId, value); }
    public string CorrelationId { get => _correlationId; set => SetProperty(ref _correlationId, value); }
    public string JobStatus { get => _jobStatus; set => SetProperty(ref _jobStatus, value); }
}
