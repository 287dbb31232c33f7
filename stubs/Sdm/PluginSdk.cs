// Stands in for the SDM host platform (not available here): the plug-in SDK contracts the host
// reads (registration markers, runtime participants, config-centre status, configuration
// snapshots, resource panels, setting views, guides and units).
using System.Reflection;
using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using SDM.Equipment.Operation;

namespace SDM.Plugin.SDK
{
    public enum RuntimeCriticality
    {
        Required
    }

    public sealed class RuntimeParticipantDescriptor
    {
        /// <summary>The host orders participants by criticality and dependencies; this stand-in host starts them in registration order.</summary>
        public RuntimeParticipantDescriptor(
            string id,
            string displayName,
            RuntimeCriticality criticality,
            IReadOnlyList<string>? dependencies = null)
        {
            Id = id;
            DisplayName = displayName;
        }

        public string Id { get; }

        public string DisplayName { get; }
    }

    /// <summary>A service the host initializes, starts before the window shows and stops on exit.</summary>
    public interface ISdmRuntimeParticipant
    {
        RuntimeParticipantDescriptor Descriptor { get; }

        Task InitializeAsync(CancellationToken ct);

        Task StartAsync(CancellationToken ct);

        Task OnApplicationReadyAsync(CancellationToken ct);

        Task StopAsync(CancellationToken ct);
    }
}

namespace SDM.Plugin.SDK.Registration
{
    /// <summary>The host finds the plug-in's module by this marker.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AutoRegisterAttribute : Attribute;

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SingletonAttribute : Attribute;

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SingletonAttribute<TService> : Attribute;

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TransientAttribute : Attribute;

    public static class ServiceCollectionAliasExtensions
    {
        /// <summary>The contract resolves the same singleton instance as the concrete registration.</summary>
        public static IServiceCollection AddSingletonAlias<TService, TImplementation>(this IServiceCollection services)
            where TService : class
            where TImplementation : class, TService
            => services.AddSingleton<TService>(sp => sp.GetRequiredService<TImplementation>());
    }
}

namespace SDM.Plugin.SDK.CfgCenter
{
    public sealed record CfgStepStatusResult(string StepId, bool IsConfigured, int Count)
    {
        public static CfgStepStatusResult Configured(string stepId, int count) => new(stepId, true, count);

        public static CfgStepStatusResult NotConfigured(string stepId) => new(stepId, false, 0);
    }

    public interface ICfgStepStatusProvider
    {
        IReadOnlyCollection<string> StepIds { get; }

        CfgStepStatusResult GetStatus(string stepId);
    }
}

namespace SDM.Plugin.SDK.Behavior
{
    public enum ConfigurationSnapshotDomain
    {
        Motion
    }

    public sealed record ConfigurationSnapshotEntry(
        ConfigurationSnapshotDomain Domain,
        string PackageHash,
        string ContentHash,
        string SchemaVersion);

    public sealed record ConfigurationSnapshotCandidate(ConfigurationSnapshotEntry Entry, IReadOnlyList<string> ExtraEntries);

    public interface IConfigurationSnapshotProvider
    {
        ConfigurationSnapshotDomain Domain { get; }

        ConfigurationSnapshotCandidate Capture();
    }
}

namespace SDM.Plugin.SDK.ResourceContext
{
    public sealed class ResourceContextPanelRequest
    {
        public string Path { get; init; } = string.Empty;

        public string? DisplayName { get; init; }

        /// <summary>What the click came from, e.g. a point scope (point name -> axis paths).</summary>
        public object? Source { get; init; }
    }

    public sealed record ResourceContextPanelDescriptor(string Title, object Content, double Width, double Height);

    public interface IResourceCtxPanelProvider
    {
        int Order { get; }

        bool CanHandle(string path, string resourceId);

        ResourceContextPanelDescriptor CreatePanel(ResourceContextPanelRequest request);
    }
}

namespace SDM.Plugin.SDK.Units
{
    public interface IUnitSystemService
    {
        event EventHandler? UnitSystemChanged;

        /// <summary>The value converted to the display unit system, with that unit.</summary>
        (double, string) FormatForDisplay(double value, string unit);
    }
}

namespace SDM.UI.Foundation.Settings
{
    public sealed class SettingViewDef
    {
        public string SettingId { get; init; } = string.Empty;
        public string SettingName { get; init; } = string.Empty;
        public string SectionId { get; init; } = string.Empty;
        public string Icon { get; init; } = string.Empty;
        public int Order { get; init; }
        public OperationMode MinOperationMode { get; init; }
    }

    /// <summary>A setting view as registered, kept in the service collection for the host.</summary>
    public sealed record SettingViewRegistration(SettingViewDef Definition, Func<IServiceProvider, object> Factory);

    /// <summary>A member added to a composite settings page, kept in the service collection for the host.</summary>
    public sealed record CompositeCustomMemberRegistration(
        string CompositeId,
        string TitleKey,
        int Order,
        Func<IServiceProvider, object> Factory,
        bool RenderWhenLocked,
        OperationMode MinOperationMode);

    public static class SettingViewRegistrationExtensions
    {
        public static IServiceCollection RegisterSettingView(
            this IServiceCollection services,
            SettingViewDef definition,
            Func<IServiceProvider, object> factory)
            => services.AddSingleton(new SettingViewRegistration(definition, factory));

        public static IServiceCollection RegisterCompositeCustomMember(
            this IServiceCollection services,
            string compositeId,
            string titleKey,
            int order,
            Func<IServiceProvider, object> factory,
            bool renderWhenLocked = false,
            OperationMode minOperationMode = OperationMode.Operator)
            => services.AddSingleton(new CompositeCustomMemberRegistration(
                compositeId, titleKey, order, factory, renderWhenLocked, minOperationMode));
    }
}

namespace SDM.UI.Controls.Guides
{
    public interface IGuideSource;

    /// <summary>Guides kept as files beside the plug-in's assembly.</summary>
    public sealed class FileSystemGuideSource : IGuideSource
    {
        /// <summary>The host reads the guides beside this assembly; the stand-in host shows none.</summary>
        public FileSystemGuideSource(Assembly assembly)
        {
        }
    }
}

namespace SDM.Machine.Configuration
{
    public sealed record MachineDefinitionVersion(string ContentHash);

    public interface IActiveMachineDefinition
    {
        MachineDefinitionVersion Version { get; }
    }

    /// <summary>The active machine definition is the saved configuration folder; its hash follows every save.</summary>
    public sealed class ActiveMachineDefinition(string cfgFolder) : IActiveMachineDefinition
    {
        public MachineDefinitionVersion Version
        {
            get
            {
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                if (Directory.Exists(cfgFolder))
                {
                    foreach (var file in Directory.GetFiles(cfgFolder).Order(StringComparer.Ordinal))
                    {
                        hash.AppendData(System.Text.Encoding.UTF8.GetBytes(Path.GetFileName(file)));
                        hash.AppendData(File.ReadAllBytes(file));
                    }
                }

                return new MachineDefinitionVersion(Convert.ToHexString(hash.GetHashAndReset()));
            }
        }
    }
}
