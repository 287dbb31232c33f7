using Microsoft.Extensions.DependencyInjection;
using Plugin.Platform.Motion;
using Prism.Ioc;
using SDM.Hosting;

namespace Plugin.Platform.Motion.Tests;

/// <summary>
/// Joins the module's services as the host does: the host stand-ins over a fresh configuration
/// folder, then MotionModule.RegisterTypes.
/// </summary>
internal static class ModuleHost
{
    public static string NewCfgFolder() => Path.Combine(Path.GetTempPath(), "motion-tests", Guid.NewGuid().ToString("N"));

    public static IServiceProvider Start(string? cfgFolder = null)
    {
        var services = new ServiceCollection();
        services.AddSdmHost(cfgFolder ?? NewCfgFolder());
        var registry = new ContainerRegistry(services);
        try
        {
            new MotionModule().RegisterTypes(registry);
        }
        catch (FileNotFoundException) when (!OperatingSystem.IsWindows())
        {
            // Only the last step, navigation, loads the WPF view types, which this machine lacks;
            // every service registration has been populated by then.
        }

        return registry.Build().Services;
    }
}
