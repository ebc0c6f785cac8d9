/*
 * Tracks how long the equipment spends in each state, along with good and defect counts and cycle
 * times, and feeds these into an OeeCalculator that derives availability, performance, quality and
 * OEE. State changes come from SetDeviceState, either called directly or through equipment
 * state-change events when a device tree is injected. Each change adds the old state's stopwatch
 * time to a running total. After Start, a background thread wakes every 200 ms. It reads the
 * editable settings back from variables, builds a rounded snapshot, and only when that snapshot
 * differs does it write the variables under System/OEE/ and publish a change event. Every 50 ticks
 * it saves the counters to a JSON file if they changed; Start loads that file before anything is
 * published, and Stop and Reset save it unconditionally.
 */
using SDM.Core.Abstractions;
using SDM.Core.Diagnostics;
using SDM.Core.Events;
using SDM.Equipment.Events;
using SDM.Equipment.Parts;
using SDM.Equipment.States;
using Prism.Events;
using SDM.Variable.Abstractions;
using SDM.Variable.Models;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Plugin.Platform.Analytics;

/// <summary>
/// OEE服务实现 - 计算5个核心指标并输出到全地址变量
///
/// 变量绑定策略：
/// - 设备工艺属性(PlannedTimeMin、IdealCycleTimeSec) → 可编辑变量，用户可直接修改
/// - 时间统计(RunTimeSec、WaitTimeSec等)和指标(OeeValue等) → 由本服务计算并写入
/// </summary>
public class OeeService : IOeeService, IDisposable
{
    /// <summary>变量组名（用于变量发布点和来源标记）。</summary>
    private const string OEE_GROUP_NAME = "OEE";
    /// <summary>同步间隔（毫秒）。</summary>
    private const int SYNC_INTERVAL_MS = 200;
    /// <summary>每 N 个同步周期做一次条件持久化（200ms × 50 = 约 10 秒）。</summary>
    private const int PERSIST_EVERY_N_TICKS = 50;
    /// <summary>
    /// Combined with OEE_GROUP_NAME by the storage path service to form the snapshot path.
    /// </summary>
    private const string PERSIST_FILE_NAME = "oee-state.json";

    private readonly ILogService _logger;
    /// <summary>
    /// Optional; used only for the SavedAt timestamp, falling back to DateTime.Now.
    /// </summary>
    private readonly IPlantClock? _plantClock;
    private readonly IVariableService? _variableService;
    /// <summary>
    /// When null, no equipment events are subscribed and the state changes only through
    /// SetDeviceState.
    /// </summary>
    private readonly IDevicePartTree? _deviceTree;
    private readonly IStoragePathService? _storagePath;
    /// <summary>
    /// When null, both loading and saving the snapshot are skipped.
    /// </summary>
    private readonly IJsonStore? _jsonStore;
    /// <summary>
    /// When null, neither the equipment subscription nor the change event is set up or published.
    /// </summary>
    private readonly IEventAggregator? _eventBus;
    /// <summary>
    /// Holds the counts, accumulated times and the two settings, and derives the indicators from
    /// them.
    /// </summary>
    private readonly OeeCalculator _calc = new();
    /// <summary>
    /// Guards the stopwatches, the accumulated seconds, the cycle statistics and the calculator
    /// fields written by public methods.
    /// </summary>
    private readonly object _lock = new();

    // ====== 额外统计 ======
    private const int MaxCtHistorySize = 100;
    /// <summary>
    /// Measures one cycle from StartCycle to EndCycle.
    /// </summary>
    private readonly Stopwatch _cycleStopwatch = new();
    /// <summary>
    /// Rolling window of the last MaxCtHistorySize cycle times; only the average uses it.
    /// </summary>
    private readonly Queue<double> _ctHistory = new();
    private double _currentCtMs;
    private double _averageCtMs;
    /// <summary>
    /// MaxValue marks "no cycle yet", and MinCtMs reports 0 in that case.
    /// </summary>
    private double _minCtMs = double.MaxValue;
    private double _maxCtMs;
    private long _cycleCount;

    // ====== 状态时间统计 ======
    private OeeDeviceState _currentState = OeeDeviceState.Idle;
    /// <summary>
    /// One stopwatch per timed state; SetDeviceState resets the old one before restarting the new
    /// one, so at most one runs at a time.
    /// </summary>
    private readonly Stopwatch _runSw = new();
    private readonly Stopwatch _waitSw = new();
    private readonly Stopwatch _stopSw = new();
    private readonly Stopwatch _alarmSw = new();

    // ====== 崩溃恢复：会话快照（已完成段的时间累积）======
    private double _histRunSec;
    private double _histWaitSec;
    private double _histStopSec;
    private double _histAlarmSec;

    // ====== 后台变量同步 ======
    private Thread? _syncThread;
    /// <summary>
    /// Volatile so the sync loop sees the false written by Stop.
    /// </summary>
    private volatile bool _running;
    private int _tickCount;
    /// <summary>
    /// Null until the first pass, so the first comparison always differs and every variable gets
    /// written once.
    /// </summary>
    private OeeSyncSnapshot? _lastSynced;        // 上次同步快照，只在变化时写入
    /// <summary>
    /// Set when variables were written; checked and cleared every PERSIST_EVERY_N_TICKS passes.
    /// </summary>
    private bool _dirtySincePersist;             // 自上次持久化以来是否发生过变化
    /// <summary>
    /// The variable service itself when it implements IVariableEditor; otherwise registration is
    /// skipped but value writes still happen.
    /// </summary>
    private readonly IVariableEditor? _variableEditor;
    private IDisposable? _runtimeSubscription;
    private bool _disposed;

    // ====== 同步异常日志闸门（循环内重复异常合并，恢复时汇报） ======

    private readonly FailureLogGate _syncLogGate = new();

    // 已注册的全地址变量标记
    private readonly Dictionary<string, bool> _varRegistered = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Only stores dependencies; no thread, subscription or file access happens until Start.
    /// </summary>
    public OeeService(ILogService logger, IPlantClock? plantClock = null,
        IVariableService? variableService = null, IDevicePartTree? deviceTree = null,
        IStoragePathService? storagePath = null, IJsonStore? jsonStore = null,
        IEventAggregator? eventBus = null)
    {
        _logger = logger;
        _plantClock = plantClock;
        _variableService = variableService;
        _variableEditor = variableService as IVariableEditor;
        _deviceTree = deviceTree;
        _storagePath = storagePath;
        _jsonStore = jsonStore;
        _eventBus = eventBus;
    }

    // ====== 计算属性（读取时自动同步计时器）======

    public double OeeValue { get { lock (_lock) { SyncTimers(); return _calc.OeeValue; } } }
    public double Availability { get { lock (_lock) { SyncTimers(); return _calc.Availability; } } }
    public double Performance { get { lock (_lock) { SyncTimers(); return _calc.Performance; } } }
    public double Quality { get { lock (_lock) { SyncTimers(); return _calc.Quality; } } }

    // ====== 时间统计 ======

    public double RunTimeSec { get { lock (_lock) { SyncTimers(); return _calc.RunTimeSec; } } }
    public double WaitTimeSec { get { lock (_lock) { SyncTimers(); return _calc.WaitTimeSec; } } }
    public double StopTimeSec { get { lock (_lock) { SyncTimers(); return _calc.StopTimeSec; } } }
    public double AlarmTimeSec { get { lock (_lock) { SyncTimers(); return _calc.AlarmTimeSec; } } }

    // ====== 可编辑设备工艺属性 ======

    public double PlannedTimeMin { get => _calc.PlannedTimeMin; set { lock (_lock) _calc.PlannedTimeMin = value; } }
    public double IdealCycleTimeSec { get => _calc.IdealCycleTimeSec; set { lock (_lock) _calc.IdealCycleTimeSec = value; } }

    // ====== 产品数量统计 ======

    public double GoodCount { get { lock (_lock) return _calc.GoodCount; } }
    public double DefectCount { get { lock (_lock) return _calc.DefectCount; } }
    public double TotalCount { get { lock (_lock) return _calc.TotalCount; } }

    // ====== CT 统计 ======

    public double CurrentCtMs { get { lock (_lock) return _currentCtMs; } }
    public double AverageCtMs { get { lock (_lock) return _averageCtMs; } }
    /// <summary>
    /// Returns 0 instead of the MaxValue sentinel before any cycle ends.
    /// </summary>
    public double MinCtMs { get { lock (_lock) return _minCtMs == double.MaxValue ? 0 : _minCtMs; } }
    public double MaxCtMs { get { lock (_lock) return _maxCtMs; } }
    public long CycleCount { get { lock (_lock) return _cycleCount; } }

    // ====== 设备状态 ======

    /// <summary>设置设备当前状态（生产逻辑调用，不受 Stop 影响）</summary>
    public void SetDeviceState(OeeDeviceState state)
    {
        lock (_lock)
        {
            // Repeating the current state returns early, so its stopwatch keeps counting instead
            // of restarting.
            if (_currentState == state) return;
            // For example, 30 s in Running followed by a switch to Waiting adds 30 to _histRunSec,
            // zeroes the run stopwatch and restarts the wait stopwatch.
            CommitCurrentTimer();
            _currentState = state;
            switch (state)
            {
                case OeeDeviceState.Running: _runSw.Restart(); break;
                case OeeDeviceState.Waiting: _waitSw.Restart(); break;
                case OeeDeviceState.Stopped: _stopSw.Restart(); break;
                case OeeDeviceState.Alarming: _alarmSw.Restart(); break;
                // Idle and any other value start no stopwatch, so that time is not counted in any
                // total.
                default: break;
            }
        }
    }

    // ====== 对外方法 ======

    public void RecordGood(double count = 1) { lock (_lock) _calc.GoodCount += count; }
    public void RecordDefect(double count = 1) { lock (_lock) _calc.DefectCount += count; }

    public void Reset()
    {
        lock (_lock)
        {
            // Captured before clearing so the same state can be re-entered below.
            var state = _currentState;
            _runSw.Reset(); _waitSw.Reset(); _stopSw.Reset(); _alarmSw.Reset();
            _histRunSec = 0; _histWaitSec = 0; _histStopSec = 0; _histAlarmSec = 0;
            _calc.RunTimeSec = 0; _calc.WaitTimeSec = 0; _calc.StopTimeSec = 0; _calc.AlarmTimeSec = 0;
            _calc.GoodCount = 0; _calc.DefectCount = 0;
            // Forcing Idle makes the call below pass its equality check and restart the stopwatch;
            // committing Idle adds nothing to the cleared totals.
            _currentState = OeeDeviceState.Idle;
            // The equipment stays in its state: that state's time counts again from zero.
            SetDeviceState(state);
            _logger.Info("OEE统计已重置");
        }
        // 显式重置同样落盘，避免随后崩溃时旧的非零快照被恢复
        TryPersist(force: true);
    }

    // ====== CT 统计方法 ======

    public void StartCycle()
    {
        lock (_lock)
        {
            // Restart zeroes the stopwatch and starts it in one step.
            _cycleStopwatch.Restart();
        }
    }

    public void EndCycle()
    {
        lock (_lock)
        {
            // If no StartCycle happened since the last EndCycle, the stopwatch is already stopped
            // and its previous elapsed value is recorded again.
            _cycleStopwatch.Stop();
            _currentCtMs = _cycleStopwatch.Elapsed.TotalMilliseconds;
            _cycleCount++;

            _ctHistory.Enqueue(_currentCtMs);
            // Keeps the window at 100 entries, so the 101st cycle drops the first and the average
            // covers only the latest 100.
            while (_ctHistory.Count > MaxCtHistorySize)
            {
                _ctHistory.Dequeue();
            }
            _averageCtMs = _ctHistory.Average();

            // Unlike the average, minimum and maximum cover every cycle since the last
            // ResetCycleStatistics.
            if (_currentCtMs < _minCtMs)
                _minCtMs = _currentCtMs;
            if (_currentCtMs > _maxCtMs)
                _maxCtMs = _currentCtMs;
        }
    }

    public void ResetCycleStatistics()
    {
        lock (_lock)
        {
            _ctHistory.Clear();
            _currentCtMs = 0;
            _averageCtMs = 0;
            // Restores the sentinel so the next cycle always becomes the new minimum.
            _minCtMs = double.MaxValue;
            _maxCtMs = 0;
            _cycleCount = 0;
            _cycleStopwatch.Reset();
            _logger.Info("CT 周期统计已重置");
        }
    }

    public double GetUph()
    {
        lock (_lock)
        {
            // Before any cycle the average is 0, and this guard avoids dividing by it.
            if (_averageCtMs <= 0) return 0;
            // 3,600,000 ms per hour divided by the average, for example 1800 ms gives 2000 units
            // per hour.
            return 3600000.0 / _averageCtMs; // 每小时节拍
        }
    }

    // ====== 生命周期 ======

    public void Start()
    {
        // A second Start while running does nothing, so it creates no second thread or
        // subscription.
        if (_running) return;

        // 在注册变量之前，先加载上次保存的 OEE 统计快照（若存在），
        // 以便新注册的变量能直接发布恢复值（崩溃恢复）
        TryLoadSnapshot();

        // Takes the current equipment state before the thread starts, so the first published times
        // already count from the right state.
        AttachDeviceRuntime();
        _running = true;
        // A background thread does not keep the process alive on exit.
        _syncThread = new Thread(SyncLoop) { IsBackground = true, Name = "OEE-Sync" };
        _syncThread.Start();
        _logger.Info("OEE服务已启动");
    }

    public void Stop()
    {
        // A service that never started has loaded nothing, so saving would overwrite the snapshot.
        if (!_running) return;
        // The loop exits after its current sleep; Join waits up to 2 s, well over one 200 ms
        // interval.
        _running = false;
        _syncThread?.Join(2000);
        _syncThread = null;
        // State stopwatches keep running after Stop, so the save below includes time up to this
        // moment.
        DetachDeviceRuntime();
        // 关闭时强制落盘一次当前统计，确保正常重启可恢复
        TryPersist(force: true);
        _logger.Info("OEE服务已停止");
    }

    // ====== 后台变量同步线程 ======

    /// <summary>
    /// 后台变量同步循环
    /// </summary>
    private void SyncLoop()
    {
        // 等待引擎初始化完成
        Thread.Sleep(500);

        // Variables are registered here on the sync thread after the delay, so they do not exist
        // yet when Start returns.
        EnsureOeeVariables();

        while (_running)
        {
            try
            {
                // ---- 变量 → _calc：先读回可编辑属性，让用户修改立即生效 ----
                if (_variableService != null)
                    ReadBackSettings();

                // ---- _calc → 变量：仅当数据变化时写入，错开持久化 ----
                OeeSyncSnapshot snapshot;
                lock (_lock)
                {
                    // Times and indicators are captured under one lock so every written value
                    // comes from the same moment.
                    SyncTimers();
                    snapshot = BuildSnapshot();
                }

                // Record-struct equality compares all eleven rounded fields; while any state is
                // timing, its time changes by 0.2 s per pass and forces a write, whereas an Idle
                // device with unchanged counts writes nothing.
                if (snapshot != _lastSynced)
                {
                    _lastSynced = snapshot;
                    SyncToVariables(snapshot);
                    _eventBus?.GetEvent<PubSubEvent<OeeDataChangedEvent>>().Publish(new OeeDataChangedEvent());
                    _dirtySincePersist = true;
                }

                // At 200 ms per pass, 50 passes make roughly 10 s between save checks, plus the
                // time each pass takes.
                _tickCount++;

                // 每 N 个同步周期做一次条件持久化（距上次持久化后确有变化才写盘）
                if (_tickCount >= PERSIST_EVERY_N_TICKS)
                {
                    _tickCount = 0;
                    if (_dirtySincePersist)
                    {
                        // Cleared before writing, so changes during the next window set it again.
                        _dirtySincePersist = false;
                        TryPersist(force: false);
                    }
                }

                // Reached only when the whole pass completed without throwing.
                if (_syncLogGate.Recovered(out int suppressed))
                    _logger.Info("OEE同步已恢复" + (suppressed > 0 ? $"（其间抑制 {suppressed} 条重复日志）" : ""));
            }
            catch (Exception ex)
            {
                // The exception is swallowed and the loop goes on to its sleep and the next pass.
                if (_syncLogGate.ShouldLog(ex.Message))
                    _logger.Error("OEE同步异常", ex);
            }

            Thread.Sleep(SYNC_INTERVAL_MS);
        }
    }

    /// <summary>同步输出快照（时间取 1 位、指标取 2 位小数以应对测量噪声）。
    /// 用于"仅变化时写入"的判定。</summary>
    private OeeSyncSnapshot BuildSnapshot() => new(
        Math.Round(_calc.RunTimeSec, 1),
        Math.Round(_calc.WaitTimeSec, 1),
        Math.Round(_calc.StopTimeSec, 1),
        Math.Round(_calc.AlarmTimeSec, 1),
        _calc.GoodCount,
        _calc.DefectCount,
        _calc.TotalCount,
        Math.Round(_calc.Availability, 2),
        Math.Round(_calc.Performance, 2),
        Math.Round(_calc.Quality, 2),
        Math.Round(_calc.OeeValue, 2));

    /// <summary>更新统计快照（调用持有 _lock 的方法时使用）</summary>
    private void SyncTimers()
    {
        // Total equals finished segments plus the live stopwatch, for example 120 s stored and
        // 15.3 s running give 135.3 s.
        _calc.RunTimeSec = _histRunSec + _runSw.Elapsed.TotalSeconds;
        _calc.WaitTimeSec = _histWaitSec + _waitSw.Elapsed.TotalSeconds;
        _calc.StopTimeSec = _histStopSec + _stopSw.Elapsed.TotalSeconds;
        _calc.AlarmTimeSec = _histAlarmSec + _alarmSw.Elapsed.TotalSeconds;
    }

    /// <summary>切换状态前此状态的计时器入账并重置（调用持有 _lock 的方法时使用）。
    /// 依赖 backing 字段写入（不转发公开属性），避免 lock 重入时的可读路径分歧。</summary>
    private void CommitCurrentTimer()
    {
        // Idle matches no case, so nothing is added when leaving it.
        switch (_currentState)
        {
            case OeeDeviceState.Running:
                _histRunSec += _runSw.Elapsed.TotalSeconds; _runSw.Reset(); break;
            case OeeDeviceState.Waiting:
                _histWaitSec += _waitSw.Elapsed.TotalSeconds; _waitSw.Reset(); break;
            case OeeDeviceState.Stopped:
                _histStopSec += _stopSw.Elapsed.TotalSeconds; _stopSw.Reset(); break;
            case OeeDeviceState.Alarming:
                _histAlarmSec += _alarmSw.Elapsed.TotalSeconds; _alarmSw.Reset(); break;
        }
    }

    private void AttachDeviceRuntime()
    {
        if (_deviceTree is null) return;
        // The event payload is ignored; each event rereads the state from the device tree.
        _runtimeSubscription = _eventBus?.GetEvent<PubSubEvent<EqpStateChangedEvent>>().Subscribe(_ => OnRuntimeChanged(this, EventArgs.Empty));
        // Aligns the state right away instead of waiting for the first event.
        SetDeviceState(MapEquipmentState(GetCurrentEquipmentState()));
    }

    private void DetachDeviceRuntime()
    {
        _runtimeSubscription?.Dispose();
        _runtimeSubscription = null;
    }

    private void OnRuntimeChanged(object? sender, EventArgs e)
    {
        SetDeviceState(MapEquipmentState(GetCurrentEquipmentState()));
    }

    private EquipmentState GetCurrentEquipmentState()
    {
        // An InvalidOperationException while reading the current state is treated as Idle; other
        // exceptions propagate to the caller.
        try { return _deviceTree!.Current.StateMachine.CurrentState; }
        catch (InvalidOperationException) { return EquipmentState.Idle; }
    }

    /// <summary>
    /// Only Running, Alarm and Waiting map to timed states; Stopped time comes only from direct
    /// SetDeviceState calls, and everything else becomes Idle.
    /// </summary>
    private static OeeDeviceState MapEquipmentState(EquipmentState state) => state switch
    {
        EquipmentState.Running => OeeDeviceState.Running,
        EquipmentState.Alarm => OeeDeviceState.Alarming,
        EquipmentState.Waiting => OeeDeviceState.Waiting,
        _ => OeeDeviceState.Idle
    };

    // ====== 崩溃恢复持久化 ======

    /// <summary>
    /// 获取 OEE 统计快照的持久化文件路径。
    /// 未注入 IStoragePathService 时返回 null（持久化功能关闭）。
    /// </summary>
    private string? GetPersistFilePath()
    {
        if (_storagePath is null)
            return null;
        try
        {
            // A failure here is logged and returns null, which skips loading or saving for that
            // call.
            return _storagePath.GetStatePath(OEE_GROUP_NAME, PERSIST_FILE_NAME);
        }
        catch (Exception ex)
        {
            _logger.Warn("获取 OEE 持久化路径失败: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Serialized shape of the saved file: raw times, counts and settings, with indicators
    /// recomputed after loading.
    /// </summary>
    private class OeeSnapshot
    {
        public double RunTimeSec { get; set; }
        public double WaitTimeSec { get; set; }
        public double StopTimeSec { get; set; }
        public double AlarmTimeSec { get; set; }
        public double GoodCount { get; set; }
        public double DefectCount { get; set; }
        public double PlannedTimeMin { get; set; }
        public double IdealCycleTimeSec { get; set; }
        public DateTime SavedAt { get; set; }
    }

    /// <summary>
    /// Record struct so the sync loop can compare snapshots by value.
    /// </summary>
    private readonly record struct OeeSyncSnapshot(
        double RunTimeSec,
        double WaitTimeSec,
        double StopTimeSec,
        double AlarmTimeSec,
        double GoodCount,
        double DefectCount,
        double TotalCount,
        double Availability,
        double Performance,
        double Quality,
        double OeeValue);

    /// <summary>启动时加载上次保存的快照（若存在）。</summary>
    private void TryLoadSnapshot()
    {
        string? path = GetPersistFilePath();
        // A missing file is the normal first-run case and leaves the defaults in place.
        if (string.IsNullOrEmpty(path) || _jsonStore is null || !File.Exists(path))
            return;

        try
        {
            OeeSnapshot? snap = _jsonStore.ReadOrDefault<OeeSnapshot>(path);
            if (snap is null)
                return;

            lock (_lock)
            {
                // Restored times go into the finished-segment totals, so live stopwatches add on
                // top of them.
                _histRunSec = snap.RunTimeSec;
                _histWaitSec = snap.WaitTimeSec;
                _histStopSec = snap.StopTimeSec;
                _histAlarmSec = snap.AlarmTimeSec;
                _calc.GoodCount = snap.GoodCount;
                _calc.DefectCount = snap.DefectCount;
                // Zero or missing settings keep the calculator's current values.
                if (snap.PlannedTimeMin > 0) _calc.PlannedTimeMin = snap.PlannedTimeMin;
                if (snap.IdealCycleTimeSec > 0) _calc.IdealCycleTimeSec = snap.IdealCycleTimeSec;
            }

            _logger.Info($"已载入 OEE 持久化快照: {path} (保存于 {snap.SavedAt:yyyy-MM-dd HH:mm:ss})");
        }
        catch (Exception ex)
        {
            // The service keeps running with its in-memory values when the file can't be read.
            _logger.Warn("读取 OEE 持久化快照失败: " + ex.Message);
        }
    }

    /// <summary>持久化 OEE 统计快照（条件持久化：调用方决定何时触发）。</summary>
    private void TryPersist(bool force)
    {
        string? path = GetPersistFilePath();
        if (string.IsNullOrEmpty(path) || _jsonStore is null)
            return;

        try
        {
            OeeSnapshot snap;
            lock (_lock)
            {
                // Brings the live segment into the totals so the saved times are current; after a
                // reload they come back as finished-segment seconds.
                SyncTimers();
                snap = new OeeSnapshot
                {
                    RunTimeSec = _calc.RunTimeSec,
                    WaitTimeSec = _calc.WaitTimeSec,
                    StopTimeSec = _calc.StopTimeSec,
                    AlarmTimeSec = _calc.AlarmTimeSec,
                    GoodCount = _calc.GoodCount,
                    DefectCount = _calc.DefectCount,
                    PlannedTimeMin = _calc.PlannedTimeMin,
                    IdealCycleTimeSec = _calc.IdealCycleTimeSec,
                    SavedAt = _plantClock?.Now.DateTime ?? DateTime.Now
                };
            }

            // Written after the lock is released, so file I/O doesn't block state changes or
            // reads.
            _jsonStore.WriteAtomic(path, snap);
        }
        catch (Exception ex)
        {
            // Failures of forced saves from Stop and Reset log at Warn, periodic ones at Debug.
            if (force)
                _logger.Warn("保存 OEE 持久化快照失败: " + ex.Message);
            else
                _logger.Debug("保存 OEE 持久化快照失败: " + ex.Message);
        }
    }

    // ====== 变量注册 ======

    /// <summary>
    /// 注册 OEE 全地址变量
    /// 所有变量使用同一访问配置。
    /// </summary>
    private void EnsureOeeVariables()
    {
        // Without an editor no variables are registered, but SetVar and ReadBackSettings still
        // address the same paths.
        if (_variableEditor is null) return;

        // ---- 设备工艺属性 — 用户可在 FSP 配置界面直接修改（仅当设备未预配置时使用代码默认值） ----
        RegisterVar(nameof(PlannedTimeMin), VarType.Float, _calc.PlannedTimeMin, "计划工作时间(分钟)");
        // Settings register with the calculator's current values, which may already come from the
        // snapshot loaded in Start.
        RegisterVar(nameof(IdealCycleTimeSec), VarType.Float, _calc.IdealCycleTimeSec, "理想周期时间(秒/个)");
        // ---- 时间统计 ----
        RegisterVar(nameof(RunTimeSec), VarType.Float, 0.0, "实际运行时间(秒)");
        RegisterVar(nameof(WaitTimeSec), VarType.Float, 0.0, "待料时间(秒)");
        RegisterVar(nameof(StopTimeSec), VarType.Float, 0.0, "维修停机时间(秒)");
        RegisterVar(nameof(AlarmTimeSec), VarType.Float, 0.0, "报警时间(秒)");
        // ---- 产品数量 ----
        RegisterVar(nameof(GoodCount), VarType.Float, 0.0, "良品数量");
        RegisterVar(nameof(DefectCount), VarType.Float, 0.0, "不良品数量");
        RegisterVar(nameof(TotalCount), VarType.Float, 0.0, "总产量");
        // ---- OEE 指标 ----
        RegisterVar(nameof(Availability), VarType.Float, 0.0, "稼动率(%)");
        RegisterVar(nameof(Performance), VarType.Float, 0.0, "性能指数(%)");
        RegisterVar(nameof(Quality), VarType.Float, 0.0, "质量指数(%)");
        RegisterVar(nameof(OeeValue), VarType.Float, 0.0, "OEE(%)");

        _logger.Info("OEE变量组初始化完成");
    }

    /// <summary>
    /// 统一注册 OEE 变量。
    /// </summary>
    private void RegisterVar(string name, VarType type, object defaultValue, string remarks)
    {
        // The same prefix is used by SetVar and ReadBackSettings, so a change here must match
        // both.
        var path = "System/OEE/" + name;

        _variableEditor!.Register(new VariableDef
        {
            Path = path,
            DisplayName = name,
            Type = type,
            DefaultValue = defaultValue,
            Source = VarSource.Local,
            Access = default,
            Remarks = remarks,
        });
        _varRegistered[name] = true;
    }

    /// <summary>将统计数据写入全地址变量（原始值写入，引擎层异步持久化到YAML）</summary>
    private void SyncToVariables(OeeSyncSnapshot snapshot)
    {
        // Without a variable service nothing is written, but the caller has still marked the data
        // as changed.
        if (_variableService == null) return;

        // 时间统计 + OEE 指标（由本服务计算）：取自 _lock 内生成的快照，各值彼此一致
        SetVar(nameof(RunTimeSec), snapshot.RunTimeSec);
        SetVar(nameof(WaitTimeSec), snapshot.WaitTimeSec);
        SetVar(nameof(StopTimeSec), snapshot.StopTimeSec);
        SetVar(nameof(AlarmTimeSec), snapshot.AlarmTimeSec);
        SetVar(nameof(GoodCount), snapshot.GoodCount);
        SetVar(nameof(DefectCount), snapshot.DefectCount);
        SetVar(nameof(TotalCount), snapshot.TotalCount);
        SetVar(nameof(Availability), snapshot.Availability);
        SetVar(nameof(Performance), snapshot.Performance);
        SetVar(nameof(Quality), snapshot.Quality);
        SetVar(nameof(OeeValue), snapshot.OeeValue);
        // 注：可编辑属性(PlannedTimeMin、IdealCycleTimeSec)不从 _calc 回写，
        // 用户可直接在 FSP 配置界面修改，本服务从变量读回
    }

    /// <summary>写入单个变量——原始值直接写入内存，引擎层自动批量持久化到YAML</summary>
    private void SetVar(string name, object value)
    {
        // Tags each write with the OEE group as its origin.
        _variableService!.SetRaw("System/OEE/" + name, value, VarQuality.Good, new WriteOrigin(OEE_GROUP_NAME));
    }

    /// <summary>将可编辑变量的当前值读回 OEE 引擎，实现"界面修改 → 引擎生效"。</summary>
    private void ReadBackSettings()
    {
        // A double is used directly; any other non-null value goes through its ToString, for
        // example a float 480 parses as 480. Zero, negative or unparsable values leave the setting
        // unchanged.
        var snap = _variableService!.Get($"System/OEE/{nameof(PlannedTimeMin)}");
        if (snap is { } s)
        {
            var val = s.Value;
            if (val is double d && d > 0)
            {
                _calc.PlannedTimeMin = d;
            }
            else if (val is not null && double.TryParse(val.ToString(), out var parsed) && parsed > 0)
            {
                _calc.PlannedTimeMin = parsed;
            }
        }

        snap = _variableService!.Get($"System/OEE/{nameof(IdealCycleTimeSec)}");
        if (snap is { } s2)
        {
            var val = s2.Value;
            if (val is double d && d > 0)
            {
                _calc.IdealCycleTimeSec = d;
            }
            else if (val is not null && double.TryParse(val.ToString(), out var parsed) && parsed > 0)
            {
                _calc.IdealCycleTimeSec = parsed;
            }
        }
    }

    /// <summary>生成确定性GUID</summary>
    private static Guid CreateDeterministicGuid(string input)
    {
        // An MD5 hash is 16 bytes, which is exactly what the Guid constructor takes, so the same
        // input always yields the same Guid.
        using var md5 = MD5.Create();
        var bytes = Encoding.UTF8.GetBytes("Plugin.Platform.Analytics.OEE." + input);
        var hash = md5.ComputeHash(bytes);
        return new Guid(hash);
    }

    public void Dispose()
    {
        // Repeated Dispose calls return here, so Stop runs at most once through this path.
        if (_disposed) return;
        _disposed = true;
        Stop();
    }
}
