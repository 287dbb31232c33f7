// Stands in for the SDM host platform (not available here): logging, security, safety, the JSON
// configuration files and the shared configuration options.
using System.Diagnostics;
using System.Text.Json;
using SDM.Core.Enums;
using SDM.Core.Models;
using SDM.Core.Security;
using SDM.Motion.Models;

namespace SDM.Core.Abstractions
{
    public interface ILogService
    {
        void Debug(string message);

        void Info(string message);

        void Warn(string message);

        void Error(string message, Exception? exception = null);
    }

    /// <summary>Writes every line to the trace listeners.</summary>
    public sealed class TraceLogService : ILogService
    {
        public void Debug(string message) => Trace.WriteLine($"[DEBUG] {message}");

        public void Info(string message) => Trace.WriteLine($"[INFO] {message}");

        public void Warn(string message) => Trace.WriteLine($"[WARN] {message}");

        public void Error(string message, Exception? exception = null) => Trace.WriteLine($"[ERROR] {message} {exception}");
    }

    public sealed class UserInfo(string username)
    {
        public string Username { get; } = username;
    }

    public interface ISecurityService
    {
        UserInfo? CurrentUser { get; }

        bool HasPermission(string permission);
    }

    public interface ISecurityAuditService
    {
        void Log(SecurityAuditEntry entry);
    }

    public interface ISafetySystem
    {
        SafetyCheckResult Evaluate(SafetyContext context);
    }

    /// <summary>Refuses an IO command whose target is not bound to hardware.</summary>
    public sealed class SafetySystem : ISafetySystem
    {
        public SafetyCheckResult Evaluate(SafetyContext context)
            => string.IsNullOrWhiteSpace(context.HardwarePath)
                ? SafetyCheckResult.Blocked("目标 IO 未绑定硬件，已拒绝执行。", nameof(SafetySystem))
                : SafetyCheckResult.Allowed();
    }
}

namespace SDM.Core.Security
{
    public enum AuditResult
    {
        Success,
        Failed,
        Failure = Failed,
        Cancelled
    }

    public sealed class SecurityAuditEntry
    {
        public string Action { get; set; } = string.Empty;

        public string Username { get; set; } = string.Empty;

        public AuditResult Result { get; set; }

        public string? Detail { get; set; }

        public string? Justification { get; set; }
    }
}

namespace SDM.Core.Models
{
    public enum IoType
    {
        DigitalOutput
    }

    public sealed class SafetyContext
    {
        public string Module { get; init; } = string.Empty;

        public int CardId { get; init; }

        public IoType IoType { get; init; }

        public bool TargetValue { get; init; }

        public int BitNo { get; set; }

        public string? HardwarePath { get; set; }

        public string? OperationDescription { get; set; }

        public static SafetyContext ForIo(string module, int cardId, IoType ioType, bool targetValue)
            => new() { Module = module, CardId = cardId, IoType = ioType, TargetValue = targetValue };
    }

    public sealed class SafetyCheckResult
    {
        public bool IsAllowed { get; private init; }

        public string? Message { get; private init; }

        public static SafetyCheckResult Allowed() => new() { IsAllowed = true };

        public static SafetyCheckResult Blocked(string message, string source)
            => new() { IsAllowed = false, Message = message };
    }
}

namespace SDM.Core.Enums
{
    public enum SignalPolarity
    {
        ActiveHigh,
        ActiveLow
    }
}

namespace SDM.Core.Hardware
{
    /// <summary>The keys of the hardware resources, derived from the card id and the channel index.</summary>
    public static class HardwareResourceKeys
    {
        public static string Card(int cardId) => $"Card{cardId}";

        public static string Axis(int cardId, int index) => $"{Card(cardId)}.Axis{index}";

        public static string Io(string ioType, int cardId, int index) => $"{Card(cardId)}.{ioType.ToUpperInvariant()}{index}";

        public static string Di(int cardId, int index) => Io("DI", cardId, index);

        public static string Do(int cardId, int index) => Io("DO", cardId, index);

        public static string Ai(int cardId, int index) => Io("AI", cardId, index);

        public static string Ao(int cardId, int index) => Io("AO", cardId, index);
    }
}

namespace SDM.Core.Diagnostics
{
    /// <summary>Lets the first of a run of equal messages through and reports the recovery once.</summary>
    public sealed class FailureLogGate
    {
        private readonly Dictionary<string, (string Message, int Suppressed)> _failing = new();

        public bool ShouldLog(string message, string key)
        {
            lock (_failing)
            {
                if (_failing.TryGetValue(key, out var last) && last.Message == message)
                {
                    _failing[key] = (message, last.Suppressed + 1);
                    return false;
                }

                _failing[key] = (message, 0);
                return true;
            }
        }

        public bool Recovered(out int suppressed, string key)
        {
            lock (_failing)
            {
                suppressed = _failing.TryGetValue(key, out var last) ? last.Suppressed : 0;
                return _failing.Remove(key);
            }
        }
    }
}

namespace SDM.Core.Cfg
{
    public enum CfgScope
    {
        Global
    }

    public interface ICfgFile
    {
        /// <summary>The saved object, or null when the file does not exist.</summary>
        T? Load<T>(string name, CfgScope scope) where T : class;

        void Save<T>(string name, T value, CfgScope scope) where T : class;
    }

    /// <summary>Keeps each configuration as a JSON file in one folder.</summary>
    public sealed class JsonCfgFile(string folder) : ICfgFile
    {
        private static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

        public T? Load<T>(string name, CfgScope scope) where T : class
        {
            var path = Path.Combine(folder, name);
            return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options) : null;
        }

        public void Save<T>(string name, T value, CfgScope scope) where T : class
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, name), JsonSerializer.Serialize(value, Options));
        }
    }
}

namespace SDM.Core.Cfg.Options
{
    public sealed class SafetySettings
    {
        public bool EnforceCommandSafetyChecks { get; set; } = true;

        public bool ShowDebugSafetyCheckPrompt { get; set; } = true;
    }

    public sealed class MotionConfig
    {
        public List<MotionCardOptions> Cards { get; set; } = new();
    }

    public sealed class MotionCardOptions
    {
        public string CardType { get; set; } = string.Empty;
        public string Key { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public int CardId { get; set; }
        public string IpAddress { get; set; } = string.Empty;
        public int AxisCount { get; set; }
        public int DiCount { get; set; }
        public int DoCount { get; set; }
        public int AdCount { get; set; }
        public int DaCount { get; set; }
        public List<MotionAxisOptions> Axis { get; set; } = new();
        public List<MotionIoChannelOptions> Di { get; set; } = new();
        public List<MotionIoChannelOptions> Do { get; set; } = new();
        public List<MotionAnalogChannelOptions> Ai { get; set; } = new();
        public List<MotionAnalogChannelOptions> Ao { get; set; } = new();
    }

    /// <summary>The saved parameters of one axis, with the key of its hardware resource.</summary>
    public sealed class MotionAxisOptions : AxisParam
    {
        public string Key { get; set; } = string.Empty;
    }

    public sealed class MotionIoChannelOptions
    {
        public string Key { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public SignalPolarity Polarity { get; set; }
    }

    public sealed class MotionAnalogChannelOptions
    {
        public string Key { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public int ResolutionBits { get; set; }
        public double RangeMin { get; set; }
        public double RangeMax { get; set; }
        public string Unit { get; set; } = string.Empty;
    }
}
