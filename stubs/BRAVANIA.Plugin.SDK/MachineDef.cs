// Host stand-in for the SDK's machine definition base class.
using BRAVANIA.Equipment.Recipes;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Models;

namespace BRAVANIA.Plugin.SDK.Hardware;

/// <summary>A machine type: identity, new flow project and recipe.</summary>
public abstract class MachineDef : IFlowProjectTemplateProvider, IMachineRecipeProvider
{
    /// <inheritdoc />
    public abstract string MachineId { get; }

    /// <summary>Name of the machine type.</summary>
    public abstract string MachineTypeName { get; }

    /// <summary>Machine family id.</summary>
    public abstract string MachineFamilyId { get; }

    /// <summary>Machine family version.</summary>
    public abstract string MachineFamilyVersion { get; }

    /// <summary>Description.</summary>
    public abstract string Description { get; }

    /// <summary>Sort order among machine types.</summary>
    public virtual int Order => 0;

    /// <inheritdoc />
    public abstract IRecipeNode CreateRecipe();

    /// <inheritdoc />
    public abstract FlowProject CreateFlowProject();
}
