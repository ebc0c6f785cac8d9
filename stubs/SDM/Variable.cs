// Stand-in for the host SDK's SDM.Variable contracts (the host SDK is not to be had here), with an
// in-memory variable service that serves as both IVariableService and IVariableEditor.
using System.Collections.Concurrent;
using SDM.Variable.Models;

namespace SDM.Variable.Models
{
    public enum VarType
    {
        Float
    }

    public enum VarSource
    {
        Local
    }

    public enum VarAccess
    {
        ReadWrite
    }

    public enum VarQuality
    {
        Good
    }

    public sealed record WriteOrigin(string Source);

    public sealed class VariableDef
    {
        public string Path { get; init; } = string.Empty;
        public string DisplayName { get; init; } = string.Empty;
        public VarType Type { get; init; }
        public object? DefaultValue { get; init; }
        public VarSource Source { get; init; }
        public VarAccess Access { get; init; }
        public string Remarks { get; init; } = string.Empty;
    }

    public sealed record VariableValue(object? Value, VarQuality Quality);
}

namespace SDM.Variable.Abstractions
{
    public interface IVariableService
    {
        /// <summary>The current value, or null for an unknown path.</summary>
        VariableValue? Get(string path);
        void SetRaw(string path, object value, VarQuality quality, WriteOrigin origin);
    }

    public interface IVariableEditor
    {
        void Register(VariableDef definition);
        void RegisterPrefix(string prefix, string ownerId);
    }

    public sealed class InMemoryVariableService : IVariableService, IVariableEditor
    {
        public ConcurrentDictionary<string, VariableDef> Definitions { get; } = new();
        public ConcurrentDictionary<string, string> PrefixOwners { get; } = new();
        private readonly ConcurrentDictionary<string, VariableValue> _values = new();

        public VariableValue? Get(string path) => _values.GetValueOrDefault(path);

        public void SetRaw(string path, object value, VarQuality quality, WriteOrigin origin) =>
            _values[path] = new VariableValue(value, quality);

        public void Register(VariableDef definition)
        {
            Definitions[definition.Path] = definition;
            // A value the host already holds for the path is kept; the default fills only a gap.
            _values.TryAdd(definition.Path, new VariableValue(definition.DefaultValue, VarQuality.Good));
        }

        public void RegisterPrefix(string prefix, string ownerId) => PrefixOwners[prefix] = ownerId;
    }
}
