// Stand-in for Prism.Ioc (Prism is not served here): one container over
// Microsoft.Extensions.DependencyInjection, plus the module and navigation contracts it serves.
using Microsoft.Extensions.DependencyInjection;

namespace Prism.Ioc
{
    public interface IContainerProvider
    {
        object Resolve(Type type);
    }

    public interface IContainerRegistry
    {
        void RegisterForNavigation<TView, TViewModel>(string name);
    }

    public interface IContainerExtension : IContainerProvider, IContainerRegistry
    {
        void Populate(IServiceCollection services);
    }

    public static class ContainerProviderExtensions
    {
        public static T Resolve<T>(this IContainerProvider provider) => (T)provider.Resolve(typeof(T));
    }

    /// <summary>Copies registrations in until the first Resolve builds the provider.</summary>
    public sealed class ServiceProviderContainer : IContainerExtension
    {
        private readonly IServiceCollection _services = new ServiceCollection();
        private ServiceProvider? _provider;

        /// <summary>Navigation names with the view and view model types registered for them.</summary>
        public Dictionary<string, (Type View, Type ViewModel)> Navigation { get; } = new();

        public void Populate(IServiceCollection services)
        {
            foreach (var descriptor in services) _services.Add(descriptor);
        }

        /// <summary>
        /// This stub only records the view and view model pair. Prism's RegisterForNavigation also
        /// registers the view in the container under the name.
        /// </summary>
        public void RegisterForNavigation<TView, TViewModel>(string name) =>
            Navigation[name] = (typeof(TView), typeof(TViewModel));

        public object Resolve(Type type) =>
            (_provider ??= _services.BuildServiceProvider()).GetRequiredService(type);
    }
}

namespace Prism.Modularity
{
    using Prism.Ioc;

    public interface IModule
    {
        void RegisterTypes(IContainerRegistry containerRegistry);

        void OnInitialized(IContainerProvider containerProvider);
    }
}

namespace Prism.Navigation.Regions
{
    public sealed class NavigationParameters : Dictionary<string, object>
    {
        public bool TryGetValue<T>(string key, out T value)
        {
            var found = base.TryGetValue(key, out var raw) && raw is T;
            value = found ? (T)raw! : default!;
            return found;
        }
    }

    public sealed class NavigationContext(NavigationParameters parameters)
    {
        public NavigationParameters Parameters { get; } = parameters;
    }

    public interface IRegionAware
    {
        bool IsNavigationTarget(NavigationContext navigationContext);
    }

    public interface INavigationAware
    {
        void OnNavigatedTo(NavigationContext navigationContext);

        void OnNavigatedFrom(NavigationContext navigationContext);
    }
}
