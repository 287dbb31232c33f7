// Stands in for Prism (not available here): a small working replacement of the container members
// the plug-in calls, handing the work to Microsoft.Extensions.DependencyInjection.
using Microsoft.Extensions.DependencyInjection;

namespace Prism.Ioc;

public interface IContainerRegistry
{
    /// <summary>Copies every registration of the collection into the container.</summary>
    void Populate(IServiceCollection services);

    /// <summary>Registers the view and records the navigation name for it.</summary>
    void RegisterForNavigation<TView, TViewModel>(string name) where TView : class where TViewModel : class;
}

public interface IContainerProvider
{
    /// <summary>Answers null for a service that is not registered.</summary>
    T? Resolve<T>() where T : class;
}

public sealed class ContainerRegistry(IServiceCollection services) : IContainerRegistry
{
    private readonly Dictionary<string, Type> _navigationTargets = new(StringComparer.Ordinal);

    /// <summary>Navigation name -> view type, in registration order, for the host to show.</summary>
    public IReadOnlyDictionary<string, Type> NavigationTargets => _navigationTargets;

    public void Populate(IServiceCollection source)
    {
        foreach (var descriptor in source)
        {
            services.Add(descriptor);
        }
    }

    public void RegisterForNavigation<TView, TViewModel>(string name) where TView : class where TViewModel : class
    {
        services.AddTransient<TView>();
        _navigationTargets[name] = typeof(TView);
    }

    public ContainerProvider Build()
    {
        services.AddTransient(typeof(Lazy<>), typeof(LazyService<>));
        return new ContainerProvider(services.BuildServiceProvider());
    }

    private sealed class LazyService<T>(IServiceProvider provider) : Lazy<T>(provider.GetRequiredService<T>) where T : notnull;
}

public sealed class ContainerProvider(IServiceProvider services) : IContainerProvider
{
    public IServiceProvider Services { get; } = services;

    public T? Resolve<T>() where T : class => Services.GetService<T>();
}
