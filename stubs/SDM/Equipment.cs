// Stand-in for the host SDK's SDM.Equipment contracts (the host SDK is not to be had here), with a
// device part tree of one current part whose state changes are published.
using Prism.Events;
using SDM.Equipment.Events;
using SDM.Equipment.States;

namespace SDM.Equipment.States
{
    public enum EquipmentState
    {
        Idle,
        Running,
        Waiting,
        Alarm
    }
}

namespace SDM.Equipment.Events
{
    public sealed class EqpStateChangedEvent
    {
    }
}

namespace SDM.Equipment.Parts
{
    public interface IDevicePartTree
    {
        /// <summary>Throws InvalidOperationException while there is no current part.</summary>
        DevicePart Current { get; }
    }

    public sealed class DevicePart(string name, EquipmentStateMachine stateMachine)
    {
        public string Name { get; } = name;
        public EquipmentStateMachine StateMachine { get; } = stateMachine;
    }

    /// <summary>Each state set is published as EqpStateChangedEvent.</summary>
    public sealed class EquipmentStateMachine(IEventAggregator? eventBus)
    {
        private EquipmentState _currentState;

        public EquipmentState CurrentState
        {
            get => _currentState;
            set
            {
                _currentState = value;
                eventBus?.GetEvent<PubSubEvent<EqpStateChangedEvent>>().Publish(new EqpStateChangedEvent());
            }
        }
    }

    public sealed class DevicePartTree : IDevicePartTree
    {
        private DevicePart? _current;

        public DevicePart Current
        {
            get => _current ?? throw new InvalidOperationException("No current device part.");
            set => _current = value;
        }
    }
}
