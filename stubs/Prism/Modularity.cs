// Stands in for Prism (not available here): the module contract the host calls.
using Prism.Ioc;

namespace Prism.Modularity;

public interface IModule
{
    void RegisterTypes(IContainerRegistry containerRegistry);

    void OnInitialized(IContainerProvider containerProvider);
}
