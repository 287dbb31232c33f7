// Stands in for Prism (not available here): the navigation callbacks a region calls on a view's
// data context.
namespace Prism.Navigation.Regions;

public sealed class NavigationContext;

public interface INavigationAware
{
    void OnNavigatedTo(NavigationContext navigationContext);

    bool IsNavigationTarget(NavigationContext navigationContext);

    void OnNavigatedFrom(NavigationContext navigationContext);
}

public interface IRegionMemberLifetime
{
    bool KeepAlive { get; }
}
