/*
 * Maps a possibly blank or unknown category and type pair onto one the registry offers, falling
 * back to the first category with types and to that category's first type.
 */
using System.Linq;
using BRAVANIA.Variable.Abstractions;

namespace BRAVANIA.Variable.Services;

public static class VariableTypeSelection
{
    public static (string CategoryId, string TypeId) Normalize(IVariableTypeRegistry registry, string? categoryId, string? typeId)
    {
        // A blank category is resolved from the type id instead.
        var category = !string.IsNullOrWhiteSpace(categoryId)
            ? categoryId.Trim()
            : registry.ResolveCategoryId(typeId ?? string.Empty);

        var items = registry.GetTypeItemsByCategory(category);
        if (items.Count == 0)
        {
            var firstCategoryWithTypes = registry
                .GetCategories()
                .FirstOrDefault(c => registry.GetTypeItemsByCategory(c.CategoryId).Count > 0);
            // With no types in any category, a fixed pair is returned without checking it.
            if (firstCategoryWithTypes is null)
                return ("Basic", typeId?.Trim() ?? "string");

            category = firstCategoryWithTypes.CategoryId;
            items = registry.GetTypeItemsByCategory(category);
        }

        var resolvedTypeId = typeId?.Trim() ?? string.Empty;
        // Matching ignores case, so "STRING" stays "STRING" when listed as "string".
        if (string.IsNullOrWhiteSpace(resolvedTypeId) || items.All(i => !string.Equals(i.TypeId, resolvedTypeId, System.StringComparison.OrdinalIgnoreCase)))
            resolvedTypeId = items[0].TypeId;

        return (category, resolvedTypeId);
    }
}
