/*
 * Moves node parameters between a node's CLR properties and the name-keyed Parameters dictionary
 * of its FlowNodeData. The catalog descriptor for the node type decides which properties count as
 * parameters. When loading, each stored value is converted toward its property type in a fixed
 * order: ParamValue handling, structured JSON conversion, string collections, direct assignment,
 * then enum parsing or Convert.ChangeType. Saving replaces the dictionary with the current
 * property values. NormalizeDictionary turns JSON tokens left by untyped deserialization into
 * ParamValue instances or the types the descriptor declares.
 */
using Newtonsoft.Json.Linq;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Abstractions.Metadata;
using BRAVANIA.Flow.Models;
using Newtonsoft.Json;
using System;
using System.Globalization;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BRAVANIA.Flow.Abstractions.Values;

namespace BRAVANIA.Flow.Serialization;

/// <summary>
/// 节点参数与 CLR 属性绑定工具，方便在序列化和运行时之间转换值。
/// </summary>
public static class NodeParameterBinder
{
    /// <summary>
    /// This shared serializer carries the ParamValue converter, so ParamValue members nested inside
    /// structured parameter types also convert.
    /// </summary>
    private static readonly JsonSerializer ParameterSerializer = JsonSerializer.Create(new JsonSerializerSettings
    {
        Converters = { new ParamValueJsonConverter() },
    });

    /// <summary>
    /// 将序列化的 FlowNodeData.Parameters 字典写回节点实例的 CLR 属性。
    /// </summary>
    public static void LoadFromData(IFlowNode node, FlowNodeData data, INodeMetadataCatalog catalog)
    {
        NodeDescriptor? desc = catalog.GetByNodeType(data.NodeType);
        // An unknown node type leaves the node untouched, and dictionary keys with no matching
        // descriptor parameter are ignored.
        if (desc == null) return;

        foreach (var kv in data.Parameters)
        {
            ParamDescriptor? p = desc.Parameters.FirstOrDefault(x => x.Name == kv.Key);
            if (p == null) continue;
            AssignClrProperty(node, p, kv.Value);
        }
    }

    /// <summary>
    /// 将 Parameters 字典中的值规范化为各自的强类型：
    /// - JObject 包装的 ParamValue（带 $kind 字段）→ 重新反序列化为 LiteralValue/NodeOutRef/...
    /// - 其他值保持原样
    /// </summary>
    public static void NormalizeDictionary(IDictionary<string, object?> dict)
        => NormalizeDictionary(dict, null);

    /// <summary>
    /// 将 Parameters 字典中的裸 JSON payload 规范化为 descriptor 声明的 CLR 类型。
    /// </summary>
    public static void NormalizeDictionary(IDictionary<string, object?> dict, NodeDescriptor? descriptor)
    {
        // Loops over a snapshot of the keys because entries are reassigned inside the loop.
        foreach (var key in dict.Keys.ToArray())
        {
            object? value = dict[key];

            var descriptorParameter = descriptor == null
                ? null
                : descriptor.Parameters.FirstOrDefault(item => item.Name == key);

            // A JObject with a $kind member is treated as a ParamValue even when there is no
            // descriptor. If its kind is empty or unrecognized, the JObject stays as it is and the
            // descriptor conversion is skipped.
            if (value is JObject obj && obj["$kind"] != null)
            {
                ParamValue? pv = ParamValueJsonConverter.FromJObject(obj);
                if (pv != null)
                {
                    dict[key] = pv;
                }
                continue;
            }

            // Tokens meant for strings, primitives, enums or decimal stay as JTokens here, because
            // TryConvertStructured declines those types.
            if (descriptorParameter != null &&
                value is JToken token &&
                TryConvertStructured(token, descriptorParameter.ClrType, out var structured))
            {
                dict[key] = structured;
            }
        }
    }

    /// <summary>
    /// 从节点实例读出 CLR 参数再写回 FlowNodeData.Parameters 字典。
    /// </summary>
    public static void SaveToData(IFlowNode node, FlowNodeData data, INodeMetadataCatalog catalog)
    {
        // The dictionary is cleared before the catalog lookup, so an unknown node type leaves it
        // empty instead of holding old values.
        data.Parameters.Clear();
        NodeDescriptor? desc = catalog.GetByNodeType(node.NodeType);
        if (desc == null) return;

        foreach (ParamDescriptor p in desc.Parameters)
        {
            data.Parameters[p.Name] = p.Property.GetValue(node);
        }
    }

    private static void AssignClrProperty(IFlowNode node, ParamDescriptor p, object? raw)
    {
        // Null clears the property: a ParamValue property gets None, reference and Nullable types
        // get null, and a non-nullable value type keeps its current value.
        if (raw == null)
        {
            if (typeof(ParamValue).IsAssignableFrom(p.Property.PropertyType))
                p.Property.SetValue(node, ParamValue.None);
            else if (!p.Property.PropertyType.IsValueType || Nullable.GetUnderlyingType(p.Property.PropertyType) != null)
                p.Property.SetValue(node, null);
            return;
        }

        Type propertyType = p.Property.PropertyType;
        if (typeof(ParamValue).IsAssignableFrom(propertyType))
        {
            // Only an existing ParamValue or a JObject is accepted. A bare string, a number, or a
            // JObject without a known $kind becomes None.
            ParamValue? paramValue = raw switch
            {
                ParamValue directValue => directValue,
                JObject obj => ParamValueJsonConverter.FromJObject(obj),
                _ => null
            };

            p.Property.SetValue(node, paramValue ?? ParamValue.None);
            return;
        }

        // Structured conversion runs before the collection step, so a JArray for a List<string>
        // property is deserialized here and reaches TryAssignCollection only if this step fails.
        if (raw is JToken token && TryConvertStructured(token, propertyType, out var structured))
        {
            p.Property.SetValue(node, structured);
            return;
        }

        if (TryAssignCollection(node, p, raw))
            return;

        // A value that already fits the property type is assigned as it is, before any parsing is
        // tried.
        if (propertyType.IsInstanceOfType(raw))
        {
            p.Property.SetValue(node, raw);
            return;
        }

        // Enums parse by name, ignoring case. Other types go through Convert.ChangeType with the
        // invariant culture: for example, a long 5 for an int property becomes 5, and "1.5" parses
        // with a dot whatever the machine culture.
        try
        {
            Type targetType = Nullable.GetUnderlyingType(propertyType) ?? propertyType;
            if (targetType.IsEnum)
            {
                object parsed = Enum.Parse(targetType, raw.ToString()!, ignoreCase: true);
                p.Property.SetValue(node, parsed);
                return;
            }

            object converted = Convert.ChangeType(raw, targetType, CultureInfo.InvariantCulture);
            p.Property.SetValue(node, converted);
        }
        catch
        {
            // 转换失败保留原值
        }
    }

    private static bool TryConvertStructured(JToken token, Type targetType, out object? value)
    {
        value = null;
        // Strings, primitives, enums and decimal are left to the simpler assignment steps; other
        // types, such as classes, lists, arrays and DateTime, are deserialized from the token.
        if (targetType == typeof(string) ||
            targetType.IsPrimitive ||
            targetType.IsEnum ||
            targetType == typeof(decimal))
        {
            return false;
        }

        try
        {
            value = token.ToObject(targetType, ParameterSerializer);
            // A token that deserializes to null, such as JSON null, counts as not converted, so
            // the later steps still get a chance.
            return value != null;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// 目标属性是字符串集合类型时，将 raw 规范化为该容器类型
    /// （支持 object[]/JArray/List/string 等多种接入形式）。
    /// </summary>
    private static bool TryAssignCollection(IFlowNode node, ParamDescriptor p, object? raw)
    {
        // Returns false when raw is not a recognized sequence or the property is not one of these
        // string containers, so AssignClrProperty moves on to direct assignment.
        Type propType = p.Property.PropertyType;

        if (!TryNormalizeStringCollection(raw, out List<string> values))
            return false;

        if (propType == typeof(string[]))
        {
            p.Property.SetValue(node, values.ToArray());
            return true;
        }
        if (propType == typeof(List<string>))
        {
            p.Property.SetValue(node, values);
            return true;
        }
        // A single List<string> instance serves both interface-typed properties.
        if (propType == typeof(IReadOnlyList<string>) || propType == typeof(IList<string>))
        {
            p.Property.SetValue(node, values);
            return true;
        }
        if (propType.IsArray && propType.GetElementType() == typeof(string))
        {
            Array arr = Array.CreateInstance(typeof(string), values.Count);
            for (int i = 0; i < values.Count; i++) arr.SetValue(values[i], i);
            p.Property.SetValue(node, arr);
            return true;
        }

        return false;
    }

    private static bool TryNormalizeStringCollection(object? raw, out List<string> values)
    {
        values = new List<string>();
        // Case order matters: a string is itself IEnumerable, so it must be split before the
        // sequence cases, and a JArray is matched before the generic IEnumerable.
        switch (raw)
        {
            case string s:
                // For example, "a, b;;c|" gives [a, b, c]; a blank string gives an empty list and
                // still returns true.
                foreach (string item in s.Split(new[] { ',', ';', '|' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    values.Add(item);
                return true;
            case IEnumerable<string> enumerable:
                // Null and whitespace-only items are dropped, and the rest are trimmed.
                values.AddRange(enumerable.Where(v => !string.IsNullOrWhiteSpace(v)).Select(v => v.Trim()));
                return true;
            case JArray jArray:
                values.AddRange(jArray
                    .Select(token => token?.ToString()?.Trim())
                    .Where(v => !string.IsNullOrWhiteSpace(v))!);
                return true;
            case IEnumerable sequence:
                foreach (object? item in sequence)
                {
                    string? s = item?.ToString()?.Trim();
                    if (!string.IsNullOrWhiteSpace(s)) values.Add(s);
                }
                return true;
            default:
                return false;
        }
    }
}
