using System.Collections;
using System.Reflection;
using BRAVANIA.Core.Resources;
using BRAVANIA.Flow.Abstractions.Values;
using BRAVANIA.Flow.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BRAVANIA.Flow.Services;

/// <summary>
/// Represents a discovered resource reference within a flow definition with its exact structural path location.
/// </summary>
public sealed record FlowResourceReference(
    string Path,
    string ResourceId,
    string Location);

/// <summary>
/// A merged representation of a resource path reference aggregated across all reference locations in the flow definition.
/// </summary>
public sealed record FlowResourceReferenceScanItem(
    string Path,
    string ResourceId,
    List<string> Locations);

/// <summary>
/// Provides a deep recursive scan of a flow definition to locate, catalog, and verify typed external resource bindings.
/// </summary>
public sealed class FlowResourceReferenceScanner
{
    /// <summary>
    /// Limit on JSON string detection to prevent heavy memory/CPU usage on massive unstructured strings.
    /// Caps scanning at 1 MB to safely avoid pathological JSON parsing attempts.
    /// </summary>
    private const int MaxJsonStringLength = 1024 * 1024;

    /// <summary>
    /// Executes scanning logic and checks the given <see cref="IResources"/> catalog to locate any missing external resources.
    /// </summary>
    /// <param name="flow">The flow definition to analyze.</param>
    /// <param name="catalog">The resources catalog used to verify existing resource paths.</param>
    /// <returns>An ordered list of missing external references grouped by path.</returns>
    public IReadOnlyList<FlowResourceReferenceScanItem> FindMissingExternalReferences(
        FlowDef flow,
        IResources catalog)
    {
        if (flow == null)
        {
            throw new ArgumentNullException(nameof(flow));
        }

        if (catalog == null)
        {
            throw new ArgumentNullException(nameof(catalog));
        }

        // Paths are grouped case-insensitively, so "A/B" and "a/b" become one item. That item
        // keeps the ResourceId of the first reference seen.
        var byPath = new Dictionary<string, FlowResourceReferenceScanItem>(
            StringComparer.OrdinalIgnoreCase);
        foreach (var reference in this.Scan(flow))
        {
            // References whose ResourceId is exactly "FlowVariable" (ordinal, case-sensitive), and
            // references with a blank path, are never reported as missing.
            if (string.Equals(
                    reference.ResourceId,
                    "FlowVariable",
                    StringComparison.Ordinal)
                || string.IsNullOrWhiteSpace(reference.Path))
            {
                continue;
            }

            // The catalog is queried once per reference, including repeats of a path already known
            // to be missing.
            if (catalog.Exists(reference.Path))
            {
                continue;
            }

            if (byPath.TryGetValue(reference.Path, out var existing))
            {
                existing.Locations.Add(reference.Location);
            }
            else
            {
                byPath.Add(
                    reference.Path,
                    new FlowResourceReferenceScanItem(
                        reference.Path,
                        reference.ResourceId,
                        [reference.Location]));
            }
        }

        // The sort uses the same case-insensitive comparer as the grouping, so the output order
        // does not depend on scan order.
        return byPath.Values
            .OrderBy(item => item.Path, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Recursively calculates and returns a sequence of resource path references within the flow definition.
    /// </summary>
    /// <param name="flow">The flow definition to analyze.</param>
    /// <returns>A sequential read-only list of discovered resource bindings.</returns>
    public IReadOnlyList<FlowResourceReference> Scan(FlowDef flow)
    {
        if (flow == null)
        {
            throw new ArgumentNullException(nameof(flow));
        }

        var results = new List<FlowResourceReference>();
        foreach (var node in flow.Nodes.Where(static node => node != null))
        {
            foreach (var pair in node.Parameters.Where(static pair => pair.Value != null))
            {
                // A fresh visited set per parameter means an object shared by two parameters is
                // reported under both locations, while cycles inside one parameter still stop.
                var visited = new HashSet<object>(ReferenceEqualityComparer.Instance);
                ScanValue(
                    pair.Value,
                    $"Nodes[{node.Id:N}].Parameters.{pair.Key}",
                    results,
                    visited);
            }
        }

        return results;
    }

    /// <summary>
    /// Core dispatch visitor for scanning typed parameters, structures, JSON strings, and dictionary maps.
    /// </summary>
    /// <param name="value">The scanned runtime object or structure to inspect.</param>
    /// <param name="location">The formatted structural locator so far.</param>
    /// <param name="results">Output list of accumulated resource references.</param>
    /// <param name="visited">Reference tracking map to halt infinite recursion in circular data graphs.</param>
    private static void ScanValue(
        object? value,
        string location,
        List<FlowResourceReference> results,
        HashSet<object> visited)
    {
        // Flow variables are skipped entirely, so nothing inside them is ever scanned.
        if (value == null || value is FlowVariable)
        {
            return;
        }

        // These cases come before the visited check. JObject and JArray track themselves, while
        // resources and strings are not tracked, so a repeated instance is reported each time it
        // is reached.
        switch (value)
        {
            case ResourceValue resource:
                AddResource(resource, location, results);
                return;
            case JObject jObject:
                ScanJObject(jObject, location, results, visited);
                return;
            case JArray jArray:
                ScanJArray(jArray, location, results, visited);
                return;
            // Only string JValues are examined. Other JSON scalars pass null and stop at the JSON
            // check.
            case JValue jValue:
                ScanJsonString(jValue.Value as string, location, results);
                return;
            case string text:
                ScanJsonString(text, location, results);
                return;
        }

        // Terminal types are excluded before tracking, because boxing makes a new instance every
        // time and they would only fill the set.
        if (IsTerminal(value.GetType()) || !visited.Add(value))
        {
            return;
        }

        // The dictionary check must precede the enumerable check, since IDictionary is also
        // IEnumerable. The order keeps keys in the locator, as in "...[key]", instead of numeric
        // indexes.
        if (value is IDictionary dictionary)
        {
            ScanDictionary(dictionary, location, results, visited);
            return;
        }

        if (value is IEnumerable enumerable)
        {
            ScanEnumerable(enumerable, location, results, visited);
            return;
        }

        ScanObjectProperties(value, location, results, visited);
    }

    /// <summary>
    /// Iteratively inspects JSON objects, extracting structural resource values and scanning sub-nodes.
    /// </summary>
    private static void ScanJObject(
        JObject obj,
        string location,
        List<FlowResourceReference> results,
        HashSet<object> visited)
    {
        if (!visited.Add(obj))
        {
            return;
        }

        // A resource object is reported and its children are still scanned, so resources nested
        // inside it are found too.
        if (TryReadResource(obj, out var resource))
        {
            AddResource(resource, location, results);
        }

        foreach (var property in obj.Properties())
        {
            ScanValue(
                property.Value,
                location + "." + property.Name,
                results,
                visited);
        }
    }

    /// <summary>
    /// Iteratively inspects JSON arrays to recursively find nested resource bindings.
    /// </summary>
    private static void ScanJArray(
        JArray array,
        string location,
        List<FlowResourceReference> results,
        HashSet<object> visited)
    {
        if (!visited.Add(array))
        {
            return;
        }

        for (int i = 0; i < array.Count; i++)
        {
            ScanValue(array[i], $"{location}[{i}]", results, visited);
        }
    }

    /// <summary>
    /// Scans nested key-value dictionary collections for resource references.
    /// </summary>
    private static void ScanDictionary(
        IDictionary dictionary,
        string location,
        List<FlowResourceReference> results,
        HashSet<object> visited)
    {
        foreach (DictionaryEntry entry in dictionary)
        {
            ScanValue(
                entry.Value,
                $"{location}[{entry.Key}]",
                results,
                visited);
        }
    }

    /// <summary>
    /// Scans nested IEnumerable structures for resource references.
    /// </summary>
    private static void ScanEnumerable(
        IEnumerable enumerable,
        string location,
        List<FlowResourceReference> results,
        HashSet<object> visited)
    {
        var index = 0;
        foreach (var item in enumerable)
        {
            ScanValue(item, $"{location}[{index++}]", results, visited);
        }
    }

    /// <summary>
    /// Inspects public readable properties of complex model objects for resource references.
    /// </summary>
    private static void ScanObjectProperties(
        object value,
        string location,
        List<FlowResourceReference> results,
        HashSet<object> visited)
    {
        foreach (var property in value.GetType()
                     .GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            // Indexers are skipped because GetValue without index arguments would throw.
            if (!property.CanRead || property.GetIndexParameters().Length is not 0)
            {
                continue;
            }

            ScanValue(
                property.GetValue(value),
                location + "." + property.Name,
                results,
                visited);
        }
    }

    /// <summary>
    /// Parses JSON strings to find resource bindings nested inside encoded text configurations.
    /// </summary>
    private static void ScanJsonString(
        string? text,
        string location,
        List<FlowResourceReference> results)
    {
        if (!LooksLikeJson(text))
        {
            return;
        }

        try
        {
            // Parsed tokens are new instances, so they get their own visited set. Any parse
            // failure is swallowed and the string contributes nothing.
            var token = JToken.Parse(text!);
            // Scan with an empty visited HashSet tracking parsed token children
            ScanValue(
                token,
                location,
                results,
                new HashSet<object>(ReferenceEqualityComparer.Instance));
        }
        catch
        {
            // Guard against malformed JSON strings
        }
    }

    /// <summary>
    /// Replaces resource paths in the flow definition using the given replacement map.
    /// </summary>
    /// <param name="flow">The flow definition to refactor.</param>
    /// <param name="replacements">A mapping dictionary linking original resource paths -> replacement paths.</param>
    /// <returns>The number of node parameters that were updated.</returns>
    public int RebindResourceReferences(
        FlowDef flow,
        IReadOnlyDictionary<string, string> replacements)
    {
        if (flow == null)
        {
            throw new ArgumentNullException(nameof(flow));
        }

        if (replacements == null)
        {
            throw new ArgumentNullException(nameof(replacements));
        }

        // An empty map returns 0 without touching the flow.
        if (replacements.Count == 0)
        {
            return 0;
        }

        var rebound = 0;
        foreach (var node in flow.Nodes.Where(static node => node != null))
        {
            // The keys are copied first because assigning node.Parameters[key] while enumerating
            // the dictionary would invalidate the enumerator.
            var keys = node.Parameters.Keys.ToArray();
            foreach (var key in keys)
            {
                var visited = new HashSet<object>(ReferenceEqualityComparer.Instance);
                var original = node.Parameters[key];
                if (RebindValue(original, replacements, visited, out var updated))
                {
                    node.Parameters[key] = updated;
                    // This counts parameters changed, not paths replaced. A parameter with three
                    // replaced paths adds 1.
                    rebound++;
                }
            }
        }

        return rebound;
    }

    /// <summary>
    /// Core dispatch visitor for rebinding nested runtime parameters, JSON structures, and dictionary collections.
    /// </summary>
    /// <param name="value">The scanned runtime object or structure to rebind.</param>
    /// <param name="replacements">Substitution mapping dictionary (Original Path -> Replacement Path).</param>
    /// <param name="visited">Reference tracking map to halt infinite recursion in circular data graphs.</param>
    /// <param name="rebound">Output parameter receiving the updated value if any replacement was applied.</param>
    /// <returns><c>true</c> if the value or any sub-structure was modified; otherwise, <c>false</c>.</returns>
    private static bool RebindValue(
        object? value,
        IReadOnlyDictionary<string, string> replacements,
        HashSet<object> visited,
        out object? rebound)
    {
        rebound = value;
        if (value == null || value is FlowVariable)
        {
            return false;
        }

        switch (value)
        {
            case ResourceValue resource:
                if (TryGetReplacement(resource.Path, replacements, out var replacedResourcePath))
                {
                    // The resource is mutated in place and returned as the same instance, so
                    // holders of the reference see the new path.
                    resource.Path = replacedResourcePath;
                    rebound = resource;
                    return true;
                }

                return false;
            case JObject jObject:
                return RebindJObject(jObject, replacements, visited);
            case JArray jArray:
                return RebindJArray(jArray, replacements, visited);
            // String JValues are rewritten in place, as the scan reads them; other JSON scalars
            // stop at the JSON check.
            case JValue jValue:
                if (RebindJsonString(jValue.Value as string, replacements, out var replacedJson))
                {
                    jValue.Value = replacedJson;
                    return true;
                }

                return false;
            case string text:
                // Strings are immutable, so the rewritten JSON only takes effect when the caller
                // stores the out value.
                return RebindJsonString(text, replacements, out rebound);
        }

        if (IsTerminal(value.GetType()) || !visited.Add(value))
        {
            return false;
        }

        if (value is IDictionary dictionary)
        {
            return RebindDictionary(dictionary, replacements, visited);
        }

        // The IList check must precede the general enumerable check so replaced items, such as
        // rewritten strings, can be written back by index.
        if (value is IList list)
        {
            return RebindList(list, replacements, visited);
        }

        if (value is IEnumerable enumerable)
        {
            return RebindEnumerableObjects(enumerable, replacements, visited);
        }

        return RebindObjectProperties(value, replacements, visited);
    }

    /// <summary>
    /// Rebinds resource paths within JSON nested objects (JObjects) and modifies properties.
    /// </summary>
    private static bool RebindJObject(
        JObject obj,
        IReadOnlyDictionary<string, string> replacements,
        HashSet<object> visited)
    {
        if (!visited.Add(obj))
        {
            return false;
        }

        var rebound = false;
        if (TryReadResource(obj, out var resource)
            && TryGetReplacement(resource.Path, replacements, out var replacedResourcePath))
        {
            // The new path is written as a plain string token. The property loop then sees a
            // non-JSON string and leaves it alone.
            obj["path"] = replacedResourcePath;
            rebound = true;
        }

        // The properties are copied because assigning property.Value during enumeration would
        // modify the collection being enumerated.
        foreach (var property in obj.Properties().ToArray())
        {
            if (RebindJToken(property.Value, replacements, visited, out var replacedPropertyToken))
            {
                property.Value = replacedPropertyToken;
                rebound = true;
            }
        }

        return rebound;
    }

    /// <summary>
    /// Rebinds resource paths in nested JSON arrays (JArrays) and modifies items.
    /// </summary>
    private static bool RebindJArray(
        JArray array,
        IReadOnlyDictionary<string, string> replacements,
        HashSet<object> visited)
    {
        if (!visited.Add(array))
        {
            return false;
        }

        var rebound = false;
        for (int i = 0; i < array.Count; i++)
        {
            if (RebindJToken(array[i], replacements, visited, out var replacedArrayToken))
            {
                array[i] = replacedArrayToken;
                rebound = true;
            }
        }

        return rebound;
    }

    /// <summary>
    /// Rebinds a JSON token and returns the resulting token when it was modified.
    /// </summary>
    private static bool RebindJToken(
        JToken token,
        IReadOnlyDictionary<string, string> replacements,
        HashSet<object> visited,
        out JToken rebound)
    {
        rebound = token;
        // Only a JToken result can be put back into the JSON tree; anything else counts as
        // unchanged.
        if (!RebindValue(token, replacements, visited, out var replacedToken) || replacedToken is not JToken jToken)
        {
            return false;
        }

        rebound = jToken;
        return true;
    }

    /// <summary>
    /// Rebinds IDictionary collections and modifies keyed values.
    /// </summary>
    private static bool RebindDictionary(
        IDictionary dictionary,
        IReadOnlyDictionary<string, string> replacements,
        HashSet<object> visited)
    {
        var rebound = false;
        // The keys are snapshotted so values can be reassigned during the loop.
        foreach (var key in dictionary.Keys.Cast<object?>().ToArray())
        {
            if (RebindValue(dictionary[key!], replacements, visited, out var replacedValue))
            {
                dictionary[key!] = replacedValue;
                rebound = true;
            }
        }

        return rebound;
    }

    /// <summary>
    /// Rebinds runtime IList collections and updates list items with matching resource paths.
    /// </summary>
    private static bool RebindList(
        IList list,
        IReadOnlyDictionary<string, string> replacements,
        HashSet<object> visited)
    {
        var rebound = false;
        for (int i = 0; i < list.Count; i++)
        {
            if (RebindValue(list[i], replacements, visited, out var replacedValue))
            {
                list[i] = replacedValue;
                rebound = true;
            }
        }

        return rebound;
    }

    /// <summary>
    /// Iterative helper rebinding IEnumerable runtime collections.
    /// </summary>
    private static bool RebindEnumerableObjects(
        IEnumerable enumerable,
        IReadOnlyDictionary<string, string> replacements,
        HashSet<object> visited)
    {
        var rebound = false;
        foreach (var item in enumerable)
        {
            if (item == null)
            {
                continue;
            }

            // The out value is discarded here. Only in-place changes, such as mutated resources or
            // JSON containers, persist for plain enumerables.
            if (RebindValue(item, replacements, visited, out _))
            {
                rebound = true;
            }
        }

        return rebound;
    }

    /// <summary>
    /// Inspects public readable properties of complex model objects and rebinds nested resources.
    /// </summary>
    private static bool RebindObjectProperties(
        object value,
        IReadOnlyDictionary<string, string> replacements,
        HashSet<object> visited)
    {
        var rebound = false;
        foreach (var property in value.GetType()
                     .GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            if (!property.CanRead || property.GetIndexParameters().Length is not 0)
            {
                continue;
            }

            var original = property.GetValue(value);
            if (!RebindValue(original, replacements, visited, out var updated))
            {
                continue;
            }

            // The value is written back only when a new instance was produced and the property has
            // a setter. In-place mutations need no write.
            if (property.CanWrite && !ReferenceEquals(original, updated))
            {
                property.SetValue(value, updated);
            }

            rebound = true;
        }

        return rebound;
    }

    /// <summary>
    /// Parses and rebinds embedded resource paths in encoded JSON strings.
    /// </summary>
    private static bool RebindJsonString(
        string? text,
        IReadOnlyDictionary<string, string> replacements,
        out object? rebound)
    {
        rebound = text;
        if (!LooksLikeJson(text))
        {
            return false;
        }

        try
        {
            var token = JToken.Parse(text!);
            if (!RebindValue(
                    token,
                    replacements,
                    new HashSet<object>(ReferenceEqualityComparer.Instance),
                    out var replacedToken)
                || replacedToken is not JToken jToken)
            {
                return false;
            }

            // The result is re-serialized compactly, so the original whitespace and indentation of
            // the embedded JSON is not kept.
            rebound = jToken.ToString(Formatting.None);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool TryReadResource(
        JObject obj,
        out ResourceValue resource)
    {
        resource = new ResourceValue();
        // The "$kind" match is case-insensitive, but resourceId and path must both be non-blank to
        // count as a resource.
        var kind = (string?)obj["$kind"];
        if (!string.Equals(kind, "Resource", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var resourceId = (string?)obj["resourceId"];
        var path = (string?)obj["path"];
        if (string.IsNullOrWhiteSpace(resourceId) || string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        resource.ResourceId = resourceId;
        resource.Path = path;
        return true;
    }

    private static bool TryGetReplacement(
        string? path,
        IReadOnlyDictionary<string, string> replacements,
        out string replacement)
    {
        replacement = string.Empty;
        // A blank replacement is treated as no mapping, so a path can never be rebound to empty.
        // The lookup uses the map's own key comparer.
        return !string.IsNullOrWhiteSpace(path)
               && replacements.TryGetValue(path, out replacement!)
               && !string.IsNullOrWhiteSpace(replacement);
    }

    private static void AddResource(
        ResourceValue resource,
        string location,
        List<FlowResourceReference> results)
    {
        // Empty resources are never reported. How emptiness is defined belongs to ResourceValue.
        if (resource.IsEmpty)
        {
            return;
        }

        results.Add(new FlowResourceReference(resource.Path, resource.ResourceId, location));
    }

    private static bool LooksLikeJson(string? text)
    {
        // The limit counts UTF-16 chars: 1024 * 1024 = 1,048,576. Longer strings are never parsed.
        if (string.IsNullOrWhiteSpace(text) || text.Length > MaxJsonStringLength)
        {
            return false;
        }

        // Only text starting with an object or an array (after leading whitespace) is parsed.
        // Scalar JSON such as "5" or "\"x\"" is ignored.
        var trimmed = text.TrimStart();
        return trimmed.StartsWith('{') || trimmed.StartsWith('[');
    }

    /// <summary>
    /// Strings are absent here because the dispatch switches handle them before this check.
    /// </summary>
    private static bool IsTerminal(Type type) =>
        type.IsPrimitive
        || type.IsEnum
        || type == typeof(decimal)
        || type == typeof(DateTime)
        || type == typeof(DateTimeOffset)
        || type == typeof(TimeSpan)
        || type == typeof(Guid);
}
