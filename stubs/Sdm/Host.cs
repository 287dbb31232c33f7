// Stands in for the SDM host platform (not available here): the services the host registers
// before it loads a plug-in, and the variable system's editor.
using Microsoft.Extensions.DependencyInjection;
using Prism.Events;
using SDM.Core.Abstractions;
using SDM.Core.Cfg;
using SDM.Equipment.Abstractions;
using SDM.Equipment.Operation;
using SDM.Machine.Configuration;
using SDM.Plugin.SDK.Registration;
using SDM.UI.Foundation.Localization;
using SDM.Variable.Abstractions;

namespace SDM.Hosting
{
    public static class SdmHostServiceCollectionExtensions
    {
        /// <summary>The host's own services; its configuration files are kept in <paramref name="cfgFolder"/>.</summary>
        public static IServiceCollection AddSdmHost(this IServiceCollection services, string cfgFolder)
        {
            services.AddSingleton<ILogService, TraceLogService>();
            services.AddSingleton<ICfgFile>(new JsonCfgFile(cfgFolder));
            services.AddSingleton<IEventAggregator, EventAggregator>();
            services.AddSingleton<ILocalizationService, LocalizationService>();
            services.AddSingleton<IOperationGate, OperationGate>();
            services.AddSingleton<ISafetySystem, SafetySystem>();
            services.AddSingleton<IEquipmentSystem, EquipmentSystem>();
            services.AddSingleton<IResourceLeaseManager, ResourceLeaseManager>();
            services.AddSingleton<IActiveMachineDefinition>(new ActiveMachineDefinition(cfgFolder));
            services.AddSingleton<VariableEditor>();
            services.AddSingletonAlias<IVariableEditor, VariableEditor>();
            services.AddSingletonAlias<IVariableBindingEditor, VariableEditor>();
            return services;
        }
    }

    /// <summary>The variable system: prefixes with their owners, variables with their readers, and endpoint bindings.</summary>
    public sealed class VariableEditor : IVariableEditor, IVariableBindingEditor
    {
        private readonly Dictionary<string, string> _prefixes = new();
        private readonly Dictionary<string, Func<object>> _variables = new();
        private readonly Dictionary<string, string> _bindings = new();

        public IReadOnlyDictionary<string, string> Prefixes => _prefixes;
        public IReadOnlyDictionary<string, Func<object>> Variables => _variables;
        public IReadOnlyDictionary<string, string> Bindings => _bindings;

        public void RegisterPrefix(string prefix, string ownerId) => _prefixes[prefix] = ownerId;
        public void AddVariable(string name, Func<object> read) => _variables[name] = read;
        public void RemoveVariable(string name) => _variables.Remove(name);
        public void Bind(string variableName, string endpointKey) => _bindings[variableName] = endpointKey;
        public void Unbind(string variableName) => _bindings.Remove(variableName);
    }
}
