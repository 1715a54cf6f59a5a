// Host stand-in for the plug-in SDK's registration helpers: attribute markers, the singleton alias
// and copying a ServiceCollection into the Prism container.
using BRAVANIA.Core.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using Prism.Ioc;
using Prism.Modularity;

namespace BRAVANIA.Plugin.SDK.Registration
{
    /// <summary>Marks a module the host discovers and loads.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AutoRegisterAttribute : Attribute
    {
    }

    /// <summary>Marks a class registered as a singleton.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SingletonAttribute : Attribute
    {
    }

    /// <summary>Marks a class registered as a singleton under <typeparamref name="TService"/>.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SingletonAttribute<TService> : Attribute
    {
    }

    /// <summary>Marks a class registered as transient.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TransientAttribute : Attribute
    {
    }

    /// <summary>Registration helpers.</summary>
    public static class ServiceCollectionAliasExtensions
    {
        /// <summary>Registers <typeparamref name="TService"/> as the one registered <typeparamref name="TImpl"/> instance.</summary>
        public static IServiceCollection AddSingletonAlias<TService, TImpl>(this IServiceCollection services)
            where TService : class
            where TImpl : class, TService
            => services.AddSingleton<TService>(provider => provider.GetRequiredService<TImpl>());
    }
}

namespace BRAVANIA.Plugin.SDK
{
    /// <summary>Copies registrations into the container.</summary>
    public static class ContainerPopulateExtensions
    {
        /// <summary>Copies every registration of <paramref name="services"/> into <paramref name="container"/>.</summary>
        public static void Populate(this IContainerExtension container, IServiceCollection services)
        {
            foreach (var descriptor in services)
                container.Register(descriptor);
        }
    }

    /// <summary>Identity of a plug-in.</summary>
    public sealed class PluginMetadata
    {
        /// <summary>Plug-in id.</summary>
        public string Id { get; init; } = string.Empty;

        /// <summary>Name.</summary>
        public string Name { get; init; } = string.Empty;

        /// <summary>Description.</summary>
        public string Description { get; init; } = string.Empty;

        /// <summary>Load order, ascending.</summary>
        public int LoadOrder { get; init; }
    }

    /// <summary>
    /// A plug-in module: RegisterTypes runs <see cref="ConfigureServices"/> and populates the
    /// container; OnInitialized sets <see cref="Logger"/> and runs <see cref="OnInitializedAsync"/>.
    /// </summary>
    public abstract class PluginEntryBase : IModule
    {
        /// <summary>Identity of the plug-in.</summary>
        public abstract PluginMetadata Metadata { get; }

        /// <summary>The host's log, once initialised.</summary>
        protected ILogService? Logger { get; private set; }

        /// <summary>Registers the plug-in's services.</summary>
        public virtual void ConfigureServices(IServiceCollection services)
        {
        }

        /// <summary>Runs once the container is built.</summary>
        protected virtual Task OnInitializedAsync(IServiceProvider scope, CancellationToken ct) => Task.CompletedTask;

        /// <inheritdoc />
        public void RegisterTypes(IContainerRegistry containerRegistry)
        {
            var services = new ServiceCollection();
            ConfigureServices(services);
            ((IContainerExtension)containerRegistry).Populate(services);
        }

        /// <inheritdoc />
        public void OnInitialized(IContainerProvider containerProvider)
        {
            var provider = (IServiceProvider)containerProvider;
            Logger = provider.GetService<ILogService>();
            OnInitializedAsync(provider, CancellationToken.None).GetAwaiter().GetResult();
        }
    }
}
