using System.IO;
using System.Reflection;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Plugin.Platform.Motion;
using Prism.Dialogs;
using Prism.Ioc;
using Prism.Modularity;
using SDM.Core.Abstractions;
using SDM.Hosting;
using SDM.Plugin.SDK;
using SDM.Plugin.SDK.Registration;

namespace MotionHost;

/// <summary>
/// The host's part of loading the motion plug-in: registers the host services, finds and
/// registers the plug-in's modules, checks their required services, initializes them, starts the
/// runtime participants and shows the main window. The participants are stopped when it closes.
/// </summary>
public static class Program
{
    private const string RequiredServiceTypesField = "__SdmRequiredServiceTypes";

    [STAThread]
    public static void Main()
    {
        // The application comes first: the view models capture Dispatcher.CurrentDispatcher in
        // their constructors, and the required-service check below already creates some of them.
        var app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };

        var services = new ServiceCollection();
        services.AddSdmHost(Path.Combine(AppContext.BaseDirectory, "cfg"));
        services.AddSingleton<IDialogService, HostDialogService>();

        var registry = new ContainerRegistry(services);
        var modules = typeof(MotionModule).Assembly.GetTypes()
            .Where(type => !type.IsAbstract
                && typeof(IModule).IsAssignableFrom(type)
                && type.IsDefined(typeof(AutoRegisterAttribute), inherit: false))
            .Select(type => (IModule)Activator.CreateInstance(type)!)
            .ToList();
        foreach (var module in modules)
        {
            module.RegisterTypes(registry);
        }

        var container = registry.Build();

        foreach (var module in modules)
        {
            if (FindMissingService(module, container.Services) is { } missing)
            {
                MessageBox.Show($"模块 {module.GetType().Name} 缺少必需的服务：{missing}", "启动失败",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            module.OnInitialized(container);
        }

        // The participants await with ConfigureAwait(false), so blocking on this thread is safe.
        var participants = container.Services.GetServices<ISdmRuntimeParticipant>().ToList();
        try
        {
            foreach (var participant in participants)
            {
                participant.InitializeAsync(CancellationToken.None).GetAwaiter().GetResult();
                participant.StartAsync(CancellationToken.None).GetAwaiter().GetResult();
                participant.OnApplicationReadyAsync(CancellationToken.None).GetAwaiter().GetResult();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show($"运行时服务启动失败：{ex.Message}", "启动失败", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        var window = new MainWindow(container.Services, registry.NavigationTargets);
        window.Closed += (_, _) => StopParticipants(participants, container.Services.GetService<ILogService>());
        app.Run(window);
    }

    /// <summary>
    /// Resolves every type the module lists in its private required-service field and names the
    /// first one that cannot be resolved; null when all resolve or the module lists none.
    /// </summary>
    private static string? FindMissingService(IModule module, IServiceProvider services)
    {
        var field = module.GetType().GetField(RequiredServiceTypesField, BindingFlags.NonPublic | BindingFlags.Static);
        foreach (var type in field?.GetValue(null) as Type[] ?? [])
        {
            try
            {
                if (services.GetService(type) is null)
                {
                    return type.FullName;
                }
            }
            catch (Exception ex)
            {
                // A registered service whose own dependency is missing fails here instead of answering null.
                return $"{type.FullName}（{ex.Message}）";
            }
        }

        return null;
    }

    /// <summary>Stops the participants in reverse start order; one failure does not keep the others running.</summary>
    private static void StopParticipants(IReadOnlyList<ISdmRuntimeParticipant> participants, ILogService? logger)
    {
        for (var i = participants.Count - 1; i >= 0; i--)
        {
            try
            {
                participants[i].StopAsync(CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                logger?.Error($"运行时服务停止失败：{participants[i].Descriptor.DisplayName}", ex);
            }
        }
    }
}
