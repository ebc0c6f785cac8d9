using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using Prism.Events;
using SDM.Core.Abstractions;
using SDM.Core.Events;
using SDM.Equipment.Parts;
using SDM.Equipment.States;
using SDM.Variable.Abstractions;
using SDM.Variable.Models;
using Xunit;

namespace Plugin.Platform.Analytics.Tests;

public class OeeServiceTests
{
    /// <summary>
    /// A unique folder per test instance keeps the state files of different tests apart. The folder
    /// is not deleted here.
    /// </summary>
    private readonly string _stateRoot = Directory.CreateTempSubdirectory("oee-test").FullName;
    private readonly RecordingLog _log = new();
    private readonly InMemoryVariableService _variables = new();
    private readonly EventAggregator _bus = new();
    private readonly EquipmentStateMachine _machine;
    private readonly DevicePartTree _tree = new();

    public OeeServiceTests()
    {
        // The machine is built on the same bus the service gets, so every CurrentState set reaches
        // the service as an EqpStateChangedEvent.
        _machine = new EquipmentStateMachine(_bus);
        _tree.Current = new DevicePart("EQP-01", _machine);
    }

    /// <summary>
    /// This path assumes the service asks StoragePathService for group OEE and file oee-state.json,
    /// giving root/OEE/oee-state.json.
    /// </summary>
    private string StateFile => Path.Combine(_stateRoot, "OEE", "oee-state.json");

    /// <summary>Wired as AnalyticsModule's factory wires it, on this test's stand-ins.</summary>
    private OeeService NewService(IVariableService? variables = null) => new(
        _log, new SystemPlantClock(), variables ?? _variables, _tree,
        new StoragePathService(_stateRoot), new JsonFileStore(), _bus);

    /// <summary>
    /// Polls every 20 ms and fails the test once 10 s have passed without the condition holding.
    /// </summary>
    private static void WaitUntil(Func<bool> condition)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(10), "condition not met in time");
            Thread.Sleep(20);
        }
    }

    /// <summary>
    /// Reads from the shared store only. In a test that hands the service another store, this sees
    /// nothing the service wrote.
    /// </summary>
    private object? Variable(string name) => _variables.Get("System/OEE/" + name)?.Value;

    private void Write(string name, object value) =>
        _variables.SetRaw("System/OEE/" + name, value, VarQuality.Good, new WriteOrigin("test"));

    [Fact]
    public async Task Participant_claims_prefix_publishes_variables_and_survives_restart()
    {
        using var oee = NewService();
        var participant = new AnalyticsRuntimeParticipant(oee, _log, _variables);
        int published = 0;
        _bus.GetEvent<PubSubEvent<OeeDataChangedEvent>>().Subscribe(_ => Interlocked.Increment(ref published));

        await participant.InitializeAsync(CancellationToken.None);
        // InitializeAsync is expected to claim the System/ prefix under the plug-in's id.
        Assert.Equal("Plugin.Platform.Analytics", _variables.PrefixOwners["System/"]);

        _machine.CurrentState = EquipmentState.Running;
        await participant.StartAsync(CancellationToken.None);
        oee.RecordGood(3);
        oee.RecordDefect();
        // Equals with 3.0 matches only a boxed double, so this also checks that counts are written
        // as doubles; an int 3 would never match. The published check confirms that at least one
        // OeeDataChangedEvent went out.
        WaitUntil(() => Equals(Variable("GoodCount"), 3.0) && Volatile.Read(ref published) > 0);
        // Thirteen definitions are expected under System/OEE/.
        Assert.Equal(13, _variables.Definitions.Keys.Count(path => path.StartsWith("System/OEE/")));

        // Captured before StopAsync, this is the lower bound for what the restarted service must
        // load.
        double runBeforeStop = oee.RunTimeSec;
        await participant.StopAsync(CancellationToken.None);
        Assert.True(File.Exists(StateFile));

        // Idle is set before the restart so the restored service adds no run time, which keeps it
        // under the upper bound of oee.RunTimeSec.
        _machine.CurrentState = EquipmentState.Idle;
        // A service built and disposed without Start must leave the saved file untouched, since
        // the next service still reads 3 good and 1 defect from it.
        NewService().Dispose();
        // A fresh variable store means the restored counts can only come from the state file.
        using var restarted = NewService(new InMemoryVariableService());
        restarted.Start();
        Assert.Equal(3, restarted.GoodCount);
        Assert.Equal(1, restarted.DefectCount);
        Assert.InRange(restarted.RunTimeSec, runBeforeStop, oee.RunTimeSec);
        restarted.Stop();
    }

    [Fact]
    public void Equipment_states_put_time_in_their_buckets_and_reset_clears_and_saves()
    {
        using var oee = NewService();
        oee.Start();

        _machine.CurrentState = EquipmentState.Running;
        WaitUntil(() => oee.RunTimeSec > 0);
        _machine.CurrentState = EquipmentState.Alarm;
        double runTime = oee.RunTimeSec;
        WaitUntil(() => oee.AlarmTimeSec > 0);
        _machine.CurrentState = EquipmentState.Idle;
        // Idle is expected to freeze all four buckets, so the 300 ms sleep must change none of
        // them. Running and Alarm never feed wait or stop time, which is why the sum of those two
        // is 0.
        double[] idle = [oee.RunTimeSec, oee.WaitTimeSec, oee.StopTimeSec, oee.AlarmTimeSec];
        Thread.Sleep(300);
        // Run time, read just after the switch to Alarm, must stay equal to three decimals.
        Assert.Equal(runTime, oee.RunTimeSec, 3);
        Assert.Equal(idle, new[] { oee.RunTimeSec, oee.WaitTimeSec, oee.StopTimeSec, oee.AlarmTimeSec });
        Assert.Equal(0, idle[1] + idle[2]);

        // OeeDeviceState has Stopped, which EquipmentState lacks, so SetDeviceState is the way to
        // reach the wait and stop buckets here.
        oee.SetDeviceState(OeeDeviceState.Waiting);
        WaitUntil(() => oee.WaitTimeSec > 0);
        oee.SetDeviceState(OeeDeviceState.Stopped);
        WaitUntil(() => oee.StopTimeSec > 0);
        oee.RecordGood(5);
        oee.SetDeviceState(OeeDeviceState.Idle);

        oee.Reset();
        // TotalCount is in the sum, so the 5 good parts must be gone too.
        Assert.Equal(0, oee.RunTimeSec + oee.WaitTimeSec + oee.StopTimeSec + oee.AlarmTimeSec + oee.TotalCount);
        // Reset is expected to save at once, since the file already shows 0 for the stop time that
        // was above zero a moment earlier.
        using var saved = JsonDocument.Parse(File.ReadAllText(StateFile));
        Assert.Equal(0, saved.RootElement.GetProperty("GoodCount").GetDouble());
        Assert.Equal(0, saved.RootElement.GetProperty("StopTimeSec").GetDouble());

        // A reset while the equipment keeps running counts its time again with no new event.
        _machine.CurrentState = EquipmentState.Running;
        WaitUntil(() => oee.RunTimeSec > 0.2);
        oee.Reset();
        Assert.True(oee.RunTimeSec < 0.2);
        WaitUntil(() => oee.RunTimeSec > 0.2);
        oee.Stop();
    }

    [Fact]
    public void Cycle_statistics_average_the_last_hundred_and_give_uph()
    {
        // It is never started or disposed, so cycle statistics must work without the background
        // service running.
        var oee = NewService();
        Assert.Equal(0, oee.GetUph());

        oee.StartCycle();
        Thread.Sleep(200);
        // One cycle of at least 200 ms, then 100 near-zero cycles. The average covers only the
        // last 100, so the long cycle drops out of it, while the maximum still keeps it.
        oee.EndCycle();
        for (int i = 0; i < 100; i++)
        {
            oee.StartCycle();
            oee.EndCycle();
        }

        Assert.Equal(101, oee.CycleCount);
        Assert.True(oee.MaxCtMs >= 200);
        Assert.True(oee.MinCtMs < oee.MaxCtMs);
        Assert.True(oee.AverageCtMs < 2, "the long first cycle has left the average");
        // UPH is milliseconds per hour over the average cycle time; for example, an average of 0.5
        // ms gives 7,200,000.
        Assert.Equal(3600000.0 / oee.AverageCtMs, oee.GetUph());

        oee.ResetCycleStatistics();
        Assert.Equal(0, oee.CycleCount + oee.AverageCtMs + oee.MinCtMs + oee.MaxCtMs + oee.GetUph());
    }

    [Fact]
    public void Settings_read_back_only_positive_numbers()
    {
        using var oee = NewService();
        oee.Start();
        // The first tick has registered the settings once PlannedTimeMin holds a value.
        WaitUntil(() => Variable("PlannedTimeMin") != null);

        // Each tick reads the settings before it writes the counts, so two count round trips
        // prove that a whole tick has read what was written before them.
        void TwoTicks()
        {
            for (int i = 0; i < 2; i++)
            {
                oee.RecordGood();
                // The count is read after RecordGood so the wait targets this exact double.
                double good = oee.GoodCount;
                WaitUntil(() => Equals(Variable("GoodCount"), good));
            }
        }

        Write("PlannedTimeMin", 240.0);
        // The text "0.5" is expected to parse as a number.
        Write("IdealCycleTimeSec", "0.5");
        TwoTicks();
        Assert.Equal(240, oee.PlannedTimeMin);
        Assert.Equal(0.5, oee.IdealCycleTimeSec);

        // Zero, a negative number and non-numeric text are each rejected, and the last positive
        // values (240 and 0.5) stay in force.
        foreach (var bad in new object[] { 0.0, -1.0, "abc" })
        {
            Write("PlannedTimeMin", bad);
            Write("IdealCycleTimeSec", bad);
            TwoTicks();
            Assert.Equal(240, oee.PlannedTimeMin);
            Assert.Equal(0.5, oee.IdealCycleTimeSec);
        }
        oee.Stop();
    }

    [Fact]
    public void Sync_errors_are_logged_once_and_recovery_reports_the_suppressed()
    {
        var failing = new FailingVariables();
        using var oee = NewService(failing);
        oee.Start();

        // More than three reads means several ticks have failed with the same message, so the
        // repeats have been suppressed.
        WaitUntil(() => failing.Calls > 3);
        failing.Fail = false;
        WaitUntil(() => _log.Lines.Any(line => line.Contains("OEE同步已恢复")));
        // The extra wait gives more ticks a chance to log a second recovery or error line if they
        // were going to.
        Thread.Sleep(300);

        // One ERROR line covers the whole run of failures. The single recovery line must mention
        // the suppressed repeats.
        Assert.Single(_log.Lines, line => line.StartsWith("ERROR"));
        var recovered = Assert.Single(_log.Lines, line => line.Contains("OEE同步已恢复"));
        Assert.Contains("抑制", recovered);
        oee.Stop();
    }

    private sealed class FailingVariables : IVariableService
    {
        /// <summary>
        /// Volatile because the test thread clears it while the service's ticks read it.
        /// </summary>
        public volatile bool Fail = true;
        public int Calls;

        public VariableValue? Get(string path)
        {
            Interlocked.Increment(ref Calls);
            // Once recovered, every path reads as unknown (null), and writes are dropped below.
            return Fail ? throw new InvalidOperationException("variable service offline") : null;
        }

        public void SetRaw(string path, object value, VarQuality quality, WriteOrigin origin)
        {
        }
    }

    private sealed class RecordingLog : ILogService
    {
        public ConcurrentQueue<string> Lines { get; } = new();
        public void Debug(string message) => Lines.Enqueue("DEBUG " + message);
        public void Info(string message) => Lines.Enqueue("INFO " + message);
        public void Warn(string message) => Lines.Enqueue("WARN " + message);
        /// <summary>
        /// Only the exception's Message is kept, and the ERROR prefix is what the single-error
        /// assertion matches.
        /// </summary>
        public void Error(string message, Exception exception) => Lines.Enqueue($"ERROR {message}: {exception.Message}");
    }
}
