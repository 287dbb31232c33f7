// Stands in for the SDM host platform (not available here): the equipment services the plug-in
// calls (endpoint directory, emergency stop, resource leases, operation gate).
using SDM.Motion.Abstractions;

namespace SDM.Equipment.Abstractions
{
    public enum EndpointKind
    {
        DigitalInput,
        DigitalOutput,
        AnalogInput,
        AnalogOutput
    }

    public sealed record EndpointDirectoryEntry(EndpointKind Kind, string Key, string Name);

    public interface IEndpointDirectory
    {
        IReadOnlyList<EndpointDirectoryEntry> Entries { get; }

        /// <summary>Each lookup throws KeyNotFoundException for an unknown key.</summary>
        IDigitalInput Di(string key);

        IDigitalOutput Do(string key);

        IAnalogInput Ai(string key);

        IAnalogOutput Ao(string key);
    }

    /// <summary>The IO of the hardware table, as it stands after the last runtime reload.</summary>
    public sealed class EndpointDirectory(IHardwareHandleTable hardware) : IEndpointDirectory
    {
        public IReadOnlyList<EndpointDirectoryEntry> Entries =>
            hardware.DigitalInputs.Select(h => Entry(EndpointKind.DigitalInput, h))
                .Concat(hardware.DigitalOutputs.Select(h => Entry(EndpointKind.DigitalOutput, h)))
                .Concat(hardware.AnalogInputs.Select(h => Entry(EndpointKind.AnalogInput, h)))
                .Concat(hardware.AnalogOutputs.Select(h => Entry(EndpointKind.AnalogOutput, h)))
                .ToArray();

        public IDigitalInput Di(string key) => Find(hardware.DigitalInputs, key);

        public IDigitalOutput Do(string key) => Find(hardware.DigitalOutputs, key);

        public IAnalogInput Ai(string key) => Find(hardware.AnalogInputs, key);

        public IAnalogOutput Ao(string key) => Find(hardware.AnalogOutputs, key);

        private static EndpointDirectoryEntry Entry(EndpointKind kind, IHardwareHandle handle) => new(kind, handle.Key, handle.Name);

        private static T Find<T>(IEnumerable<T> handles, string key) where T : IHardwareHandle
            => handles.FirstOrDefault(h => string.Equals(h.Key, key, StringComparison.OrdinalIgnoreCase))
               ?? throw new KeyNotFoundException($"未知端点: {key}");
    }

    public interface IEquipmentSystem
    {
        void ReportEmergencyStop(string? reason);
    }

    /// <summary>An emergency stop stops every axis and latches its emergency-stop state.</summary>
    public sealed class EquipmentSystem(IHardwareHandleTable hardware) : IEquipmentSystem
    {
        public void ReportEmergencyStop(string? reason)
        {
            foreach (var axis in hardware.Axes.OfType<SDM.Motion.Runtime.Simulation.SimulatedAxis>())
            {
                axis.EmergencyStop();
            }
        }
    }

    public interface IResourceLeaseManager
    {
        bool TryAcquire(IMotionAxis axis, string owner, out IDisposable? lease, out string? exclusiveOwner);
    }

    /// <summary>Grants one owner an axis at a time; disposing the lease frees it.</summary>
    public sealed class ResourceLeaseManager : IResourceLeaseManager
    {
        private readonly Dictionary<string, string> _owners = new(StringComparer.OrdinalIgnoreCase);

        public bool TryAcquire(IMotionAxis axis, string owner, out IDisposable? lease, out string? exclusiveOwner)
        {
            lock (_owners)
            {
                if (_owners.TryGetValue(axis.Key, out exclusiveOwner))
                {
                    lease = null;
                    return false;
                }

                _owners[axis.Key] = owner;
                lease = new Lease(() =>
                {
                    lock (_owners)
                    {
                        _owners.Remove(axis.Key);
                    }
                });
                return true;
            }
        }

        private sealed class Lease(Action release) : IDisposable
        {
            private int _released;

            public void Dispose()
            {
                if (Interlocked.Exchange(ref _released, 1) == 0)
                {
                    release();
                }
            }
        }
    }
}

namespace SDM.Equipment.Operation
{
    public enum OperationMode
    {
        Operator,
        Engineer
    }

    public enum OperationCommand
    {
        IoWrite
    }

    public enum CommandSource
    {
        UserInterface
    }

    public sealed record OperationDecision(bool Allowed, string Message, string ReasonCode);

    public interface IOperationGate
    {
        OperationDecision CanExecute(OperationCommand command, CommandSource source);
    }

    /// <summary>The host's decision for manual commands; this stand-in host has no production run that would refuse them.</summary>
    public sealed class OperationGate : IOperationGate
    {
        public OperationDecision CanExecute(OperationCommand command, CommandSource source)
            => new(true, string.Empty, "Allowed");
    }
}
