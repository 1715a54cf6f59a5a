/*
 * Keeps a thread-safe catalog of variable types and categories, keyed case-insensitively by
 * trimmed identifier, plus a reverse map from VarType to type identifier, and fills it with the
 * built-in set on construction. Register and RegisterCategory write the concurrent maps and then
 * clear cached sorted lists, which the list getters rebuild on demand. Lookup helpers resolve
 * categories and convert between type identifiers and VarType, each with a fixed fallback.
 * NormalizeSelection turns a possibly stale category and type pair into one the catalog can show.
 */
using System.Collections.Concurrent;
using BRAVANIA.Variable.Abstractions;
using BRAVANIA.Variable.Models;

namespace BRAVANIA.Variable.Services;

/// <summary>
/// 变量类型目录：按类型标识管理描述符与分类，并维护与 <see cref="VarType"/> 的映射。
/// 内建类型在构造时自动注册。
/// </summary>
public sealed class VariableTypeRegistry : IVariableTypeRegistry
{
    private readonly ConcurrentDictionary<string, VariableTypeDescriptor> _types =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly ConcurrentDictionary<string, VariableTypeCategoryInfo> _categories =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Holds one type identifier per VarType; when several descriptors share a VarType, the most
    /// recently registered one wins.
    /// </summary>
    private readonly ConcurrentDictionary<VarType, string> _varTypeToTypeId = new();

    /// <summary>
    /// Each cache is volatile and built lazily. Builds and clears both run under _cacheLock, so a
    /// list built before a registration is never stored after that registration cleared it.
    /// </summary>
    private readonly object _cacheLock = new();
    private volatile IReadOnlyList<VariableTypeDescriptor>? _cachedAll;
    private volatile IReadOnlyList<string>? _cachedTypeIds;
    private volatile IReadOnlyList<VarType>? _cachedVarTypes;
    private volatile IReadOnlyList<VariableTypeCategoryInfo>? _cachedCategories;

    /// <summary>创建注册表并注册内建变量类型与分类。</summary>
    public VariableTypeRegistry()
    {
        BuiltinVariableTypes.RegisterAll(this);
    }

    /// <inheritdoc />
    public void RegisterCategory(VariableTypeCategoryInfo category)
    {
        ArgumentNullException.ThrowIfNull(category);
        if (string.IsNullOrWhiteSpace(category.CategoryId))
        {
            throw new ArgumentException("CategoryId 不能为空。", nameof(category));
        }

        _categories[category.CategoryId.Trim()] = category;
        // Only the category list depends on category info, so the type caches are left intact.
        lock (_cacheLock) _cachedCategories = null;
    }

    /// <inheritdoc />
    public void Register(VariableTypeDescriptor descriptor)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        if (string.IsNullOrWhiteSpace(descriptor.TypeId))
        {
            throw new ArgumentException("TypeId 不能为空。", nameof(descriptor));
        }

        var normalized = descriptor.TypeId.Trim();
        var normalizedCategory = string.IsNullOrWhiteSpace(descriptor.Category)
            ? "Other"
            : descriptor.Category.Trim();
        // The stored copy carries the trimmed TypeId and a Category defaulted to "Other", so every
        // stored descriptor has a non-blank category; the caller's descriptor is not altered.
        _types[normalized] = descriptor with { TypeId = normalized, Category = normalizedCategory };
        if (descriptor.VarType is { } varType)
        {
            // Descriptors without a VarType are stored but stay out of the reverse map, so
            // FromVarType cannot reach them.
            _varTypeToTypeId[varType] = normalized;
        }

        // Every cache is cleared because the category list is also derived from descriptors.
        InvalidateCache();
    }

    /// <inheritdoc />
    public IReadOnlyList<VariableTypeCategoryInfo> GetCategories()
    {
        lock (_cacheLock)
        {
            var cached = _cachedCategories;
            if (cached != null)
            {
                return cached;
            }

            // A category ID used by descriptors but never registered gets a stub whose display
            // name is the ID. Its SortOrder of 50 places it between the built-in FlowControl (30)
            // and Other (100). Registered categories appear even when no type uses them.
            var categoryIds = _types.Values
                .Select(d => d.Category ?? "Other")
                .Distinct(StringComparer.OrdinalIgnoreCase);
            var map = new Dictionary<string, VariableTypeCategoryInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (var category in _categories.Values)
            {
                map[category.CategoryId] = category;
            }

            foreach (var id in categoryIds)
            {
                if (!map.ContainsKey(id))
                {
                    map[id] = new VariableTypeCategoryInfo
                    {
                        CategoryId = id,
                        DisplayName = id,
                        SortOrder = 50
                    };
                }
            }

            return _cachedCategories = map.Values
                .OrderBy(c => c.SortOrder)
                .ThenBy(c => c.DisplayName, StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }
    }

    /// <inheritdoc />
    public IReadOnlyList<VariableTypeListItem> GetTypeItemsByCategory(string categoryId)
    {
        if (string.IsNullOrWhiteSpace(categoryId))
        {
            return Array.Empty<VariableTypeListItem>();
        }

        // Built from the sorted GetAll list, so with the built-ins "Basic" yields string, bool,
        // int, long, double in that order.
        return GetAll()
            .Where(d => string.Equals(d.Category, categoryId.Trim(), StringComparison.OrdinalIgnoreCase))
            .Select(d => new VariableTypeListItem
            {
                TypeId = d.TypeId,
                DisplayName = d.ResolveDisplayName(),
                VarType = d.VarType
            })
            .ToArray();
    }

    /// <inheritdoc />
    public string ResolveCategoryId(string typeId)
    {
        // Register never stores a blank category, so "Other" here means the type ID is unknown or
        // blank.
        return TryGet(typeId, out var descriptor) && !string.IsNullOrWhiteSpace(descriptor!.Category)
            ? descriptor.Category!
            : "Other";
    }

    /// <inheritdoc />
    public (string CategoryId, string TypeId) NormalizeSelection(string? categoryId, string typeId)
    {
        // With the built-ins, (null, " INT ") resolves to "Basic", matches int case-insensitively
        // and returns ("Basic", "INT"), keeping the caller's casing. (null, "foo") resolves to
        // "Other", which has no types, so the loop picks the first category that has types,
        // "Basic", and returns ("Basic", "string").
        var category = !string.IsNullOrWhiteSpace(categoryId)
            ? categoryId.Trim()
            : ResolveCategoryId(typeId ?? string.Empty);
        var items = GetTypeItemsByCategory(category);
        if (items.Count == 0)
        {
            foreach (var cat in GetCategories())
            {
                var catItems = GetTypeItemsByCategory(cat.CategoryId);
                if (catItems.Count > 0)
                {
                    category = cat.CategoryId;
                    items = catItems;
                    break;
                }
            }
        }

        if (items.Count == 0)
        {
            // Reached only when no category has any type.
            return ("Basic", typeId?.Trim() ?? "string");
        }

        var normalizedTypeId = typeId?.Trim() ?? string.Empty;
        foreach (var item in items)
        {
            if (string.Equals(item.TypeId, normalizedTypeId, StringComparison.OrdinalIgnoreCase))
            {
                return (category, normalizedTypeId);
            }
        }

        return (category, items[0].TypeId);
    }

    /// <inheritdoc />
    public IReadOnlyList<VariableTypeDescriptor> GetAll()
    {
        lock (_cacheLock) return _cachedAll ??= BuildSortedDescriptors();
    }

    /// <inheritdoc />
    public IReadOnlyList<string> GetTypeIds()
    {
        // The nested GetAll call takes _cacheLock again on the same thread, which Monitor allows,
        // so this does not deadlock.
        lock (_cacheLock) return _cachedTypeIds ??= GetAll().Select(d => d.TypeId).ToArray();
    }

    /// <inheritdoc />
    public IReadOnlyList<VarType> GetRegisteredVarTypes()
    {
        lock (_cacheLock) return _cachedVarTypes ??= GetAll()
            .Where(d => d.VarType.HasValue)
            .Select(d => d.VarType!.Value)
            .Distinct()
            .ToArray();
    }

    /// <inheritdoc />
    public bool TryGet(string typeId, out VariableTypeDescriptor? descriptor)
    {
        if (string.IsNullOrWhiteSpace(typeId))
        {
            descriptor = null;
            return false;
        }

        return _types.TryGetValue(typeId.Trim(), out descriptor);
    }

    /// <inheritdoc />
    public VarType ToVarType(string typeId)
    {
        // Unknown identifiers and descriptors without a VarType both map to String.
        return TryGet(typeId, out var d) && d!.VarType is { } varType
            ? varType
            : VarType.String;
    }

    /// <inheritdoc />
    public string FromVarType(VarType varType)
        => _varTypeToTypeId.TryGetValue(varType, out var typeId)
            ? typeId
            : varType.ToString().ToLowerInvariant();

    /// <summary>
    /// 按 SortOrder 与 TypeId 排序描述符。
    /// </summary>
    private IReadOnlyList<VariableTypeDescriptor> BuildSortedDescriptors()
        => _types.Values
            .OrderBy(d => d.SortOrder)
            .ThenBy(d => d.TypeId, StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>
    /// Readers also take this lock, so none of them can observe the four lists only partly cleared.
    /// </summary>
    private void InvalidateCache()
    {
        lock (_cacheLock)
        {
            _cachedAll = null;
            _cachedTypeIds = null;
            _cachedVarTypes = null;
            _cachedCategories = null;
        }
    }
}
