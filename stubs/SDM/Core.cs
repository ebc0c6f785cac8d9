// Stand-in for the host SDK's SDM.Core contracts (the host SDK is not to be had here), with the
// log, clock, storage path and JSON store services the host would hand in.
using System.Text.Json;

namespace SDM.Core.Abstractions
{
    public interface ILogService
    {
        void Debug(string message);
        void Info(string message);
        void Warn(string message);
        void Error(string message, Exception exception);
    }

    public interface IPlantClock
    {
        DateTimeOffset Now { get; }
    }

    public interface IStoragePathService
    {
        string GetStatePath(string group, string fileName);
    }

    public interface IJsonStore
    {
        T? ReadOrDefault<T>(string path);
        void WriteAtomic<T>(string path, T value);
    }

    /// <summary>The OEE figures the view models read.</summary>
    public interface IOeeService
    {
        double OeeValue { get; }
        double Availability { get; }
        double Performance { get; }
        double Quality { get; }
        double RunTimeSec { get; }
        double GoodCount { get; }
        double TotalCount { get; }
    }

    public enum OeeDeviceState
    {
        Idle,
        Running,
        Waiting,
        Stopped,
        Alarming
    }

    public sealed class ConsoleLogService : ILogService
    {
        public void Debug(string message) => Write("DEBUG", message);
        public void Info(string message) => Write("INFO", message);
        public void Warn(string message) => Write("WARN", message);
        public void Error(string message, Exception exception) => Write("ERROR", $"{message}: {exception}");

        private static void Write(string level, string message) =>
            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} [{level}] {message}");
    }

    public sealed class SystemPlantClock : IPlantClock
    {
        public DateTimeOffset Now => DateTimeOffset.Now;
    }

    /// <summary>State files go under the given root, else SDM_STATE_ROOT, else a temp folder.</summary>
    public sealed class StoragePathService(string? root = null) : IStoragePathService
    {
        private readonly string _root = root
            ?? Environment.GetEnvironmentVariable("SDM_STATE_ROOT")
            ?? Path.Combine(Path.GetTempPath(), "sdm-state");

        public string GetStatePath(string group, string fileName) =>
            Path.Combine(Directory.CreateDirectory(Path.Combine(_root, group)).FullName, fileName);
    }

    public sealed class JsonFileStore : IJsonStore
    {
        public T? ReadOrDefault<T>(string path) =>
            File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : default;

        public void WriteAtomic<T>(string path, T value)
        {
            var temporary = path + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(value));
            File.Move(temporary, path, overwrite: true);
        }
    }
}

namespace SDM.Core.Diagnostics
{
    /// <summary>
    /// Merges a run of identical failure messages into one log line and reports recovery once.
    /// </summary>
    public sealed class FailureLogGate
    {
        private string? _lastMessage;
        private int _suppressed;
        private bool _failing;

        /// <summary>True for the first of a run of identical messages; repeats are counted.</summary>
        public bool ShouldLog(string message)
        {
            _failing = true;
            if (message == _lastMessage)
            {
                _suppressed++;
                return false;
            }
            _lastMessage = message;
            return true;
        }

        /// <summary>True once, on the first call after failures, with the repeats suppressed.</summary>
        public bool Recovered(out int suppressed)
        {
            suppressed = _suppressed;
            if (!_failing) return false;
            _failing = false;
            _lastMessage = null;
            _suppressed = 0;
            return true;
        }
    }
}

namespace SDM.Core.Events
{
    public sealed class OeeDataChangedEvent
    {
    }
}
