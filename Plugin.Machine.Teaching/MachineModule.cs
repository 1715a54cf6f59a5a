/*
 * Registers the Teaching machine with Prism. RegisterTypes adds Models.Machine as a singleton,
 * with aliases for the flow-template and recipe provider interfaces. OnInitialized, which Prism
 * runs after registration, loads this assembly's localization resources under
 * TeachingIds.LocalizationResource.
 */
using Microsoft.Extensions.DependencyInjection;
using Plugin.Machine.Teaching.Models;
using Prism.Ioc;
using Prism.Modularity;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Plugin.SDK;
using BRAVANIA.Plugin.SDK.Registration;
using BRAVANIA.UI.Foundation.Localization;

namespace Plugin.Machine.Teaching;

[AutoRegister]
public class MachineModule : IModule
{
    public void OnInitialized( IContainerProvider containerProvider )
    {
        var loc = containerProvider.Resolve<ILocalizationService>();
        loc.RegisterResourceProviders( TeachingIds.LocalizationResource, typeof( MachineModule ).Assembly );
    }

    public void RegisterTypes( IContainerRegistry containerRegistry )
    {
        // Registrations are collected in a Microsoft ServiceCollection and copied into Prism by
        // Populate, an extension on IContainerExtension, so the cast throws if the registry does
        // not implement it.
        var services = new ServiceCollection();

        services.AddSingleton<Models.Machine>();
        services.AddSingletonAlias<IFlowProjectTemplateProvider, Models.Machine>();
        services.AddSingletonAlias<BRAVANIA.Equipment.Recipes.IMachineRecipeProvider, Models.Machine>();

        ( (IContainerExtension)containerRegistry ).Populate( services );
    }
}
