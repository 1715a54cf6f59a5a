// Host stand-in for the Prism container and module contracts: Prism is not served here, so this is
// a thin container over Microsoft.Extensions.DependencyInjection, which does the resolving.
using Microsoft.Extensions.DependencyInjection;

namespace Prism.Modularity
{
    /// <summary>A plug-in module: registers its types, then initialises once the container is built.</summary>
    public interface IModule
    {
        /// <summary>Registers the module's types.</summary>
        void RegisterTypes(Prism.Ioc.IContainerRegistry containerRegistry);

        /// <summary>Runs after every module has registered its types.</summary>
        void OnInitialized(Prism.Ioc.IContainerProvider containerProvider);
    }
}

namespace Prism.Ioc
{
    /// <summary>Takes registrations.</summary>
    public interface IContainerRegistry
    {
        /// <summary>Adds one registration.</summary>
        void Register(ServiceDescriptor descriptor);
    }

    /// <summary>Resolves registered services.</summary>
    public interface IContainerProvider
    {
        /// <summary>Resolves a registered service; throws when it is not registered.</summary>
        T Resolve<T>() where T : notnull;
    }

    /// <summary>A container that both registers and resolves.</summary>
    public interface IContainerExtension : IContainerRegistry, IContainerProvider
    {
    }

    /// <summary>
    /// The container. Register everything before the first resolve: a later registration rebuilds
    /// the provider, and singletons resolved before that are created again.
    /// </summary>
    public sealed class ContainerExtension : IContainerExtension, IServiceProvider
    {
        private readonly IServiceCollection _services = new ServiceCollection();
        private ServiceProvider? _provider;

        /// <inheritdoc />
        public void Register(ServiceDescriptor descriptor)
        {
            _services.Add(descriptor);
            _provider = null;
        }

        /// <inheritdoc />
        public object? GetService(Type serviceType)
            => (_provider ??= _services.BuildServiceProvider()).GetService(serviceType);

        /// <inheritdoc />
        public T Resolve<T>() where T : notnull
            => (T)(GetService(typeof(T)) ?? throw new InvalidOperationException($"未注册的服务: {typeof(T).FullName}"));
    }
}
