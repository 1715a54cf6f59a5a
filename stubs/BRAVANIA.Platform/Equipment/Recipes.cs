// Host stand-ins for the recipe model: recipe nodes, item and part descriptions, value conversion.
using System.Globalization;

namespace BRAVANIA.Equipment.Recipes;

/// <summary>A recipe node: items of its own and child parts, addressed by index.</summary>
public interface IRecipeNode
{
    /// <summary>The node's items.</summary>
    IReadOnlyList<RecipeItemInfo> RecipeItems { get; }

    /// <summary>The node's child parts.</summary>
    IReadOnlyList<RecipePartInfo> RecipeParts { get; }

    /// <summary>Reads item <paramref name="index"/>.</summary>
    object? GetRecipeItem(int index);

    /// <summary>Sets item <paramref name="index"/>.</summary>
    void SetRecipeItem(int index, object? value);

    /// <summary>Child part <paramref name="index"/>.</summary>
    IRecipeNode GetRecipePart(int index);
}

/// <summary>Description of a recipe item.</summary>
public sealed record RecipeItemInfo(string Name, string DisplayName, Type ValueType, int Order = 0, string? Unit = null, double? Min = null);

/// <summary>Description of a recipe part.</summary>
public sealed record RecipePartInfo(string Name, string DisplayName, Type PartType, int Order);

/// <summary>Marks a recipe part property.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class RecipePartAttribute(string displayName) : Attribute
{
    /// <summary>Name shown to the operator.</summary>
    public string DisplayName { get; } = displayName;

    /// <summary>Sort order.</summary>
    public int Order { get; set; }
}

/// <summary>Marks a recipe item property.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class RecipeItemAttribute(string displayName) : Attribute
{
    /// <summary>Name shown to the operator.</summary>
    public string DisplayName { get; } = displayName;

    /// <summary>Sort order.</summary>
    public int Order { get; set; }

    /// <summary>Unit.</summary>
    public string? Unit { get; set; }

    /// <summary>Lowest value.</summary>
    public double Min { get; set; }
}

/// <summary>Converts recipe values.</summary>
public static class RecipeValue
{
    /// <summary>Converts a value (a number, or text in invariant culture) to <typeparamref name="T"/>; null gives the default.</summary>
    public static T ConvertTo<T>(object? value)
        => value is null ? default! : value is T typed ? typed : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
}

/// <summary>Creates a machine's recipe.</summary>
public interface IMachineRecipeProvider
{
    /// <summary>A new recipe with default values.</summary>
    IRecipeNode CreateRecipe();
}
