/*
 * Reads and writes ParamValue subtypes as JSON objects tagged by a $kind member; the recognized
 * kinds are Literal, NodeOut, Resource and Expr. WriteJson writes the tag plus the fields for that
 * kind. ReadJson loads the object and passes it to FromJObject, which NodeParameterBinder also
 * calls directly for tokens deserialized without this converter. Missing fields fall back to
 * defaults instead of failing, and an absent or unknown kind yields null.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using BRAVANIA.Flow.Abstractions.Metadata;
using BRAVANIA.Flow.Abstractions.Values;
using BRAVANIA.Variable.Models;

namespace BRAVANIA.Flow.Serialization;

public sealed class ParamValueJsonConverter : JsonConverter
{
    /// <summary>
    /// Matches ParamValue and all its subtypes, so a property declared as a concrete subtype such
    /// as LiteralValue also goes through this converter.
    /// </summary>
    public override bool CanConvert(Type objectType)
        => typeof(ParamValue).IsAssignableFrom(objectType);

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        // Both null and empty values are written as JSON null, and ReadJson reads null back as
        // None (or null for a property of a concrete subtype).
        if (value == null || value is ParamValue { IsEmpty: true })
        {
            writer.WriteNull();
            return;
        }

        writer.WriteStartObject();
        switch (value)
        {
            case LiteralValue lit:
                writer.WritePropertyName("$kind"); writer.WriteValue("Literal");
                writer.WritePropertyName("type"); writer.WriteValue(lit.Type.ToString());
                // The literal's value is written through the serializer, so nested objects and any
                // other registered converters apply; the type is written as its name, which
                // FromJObject parses back.
                writer.WritePropertyName("value"); serializer.Serialize(writer, lit.Value);
                break;
            case NodeOutRef nodeOut:
                writer.WritePropertyName("$kind"); writer.WriteValue("NodeOut");
                writer.WritePropertyName("nodeId"); writer.WriteValue(nodeOut.NodeId);
                writer.WritePropertyName("port"); writer.WriteValue(nodeOut.PortName);
                break;
            case ResourceValue resource:
                writer.WritePropertyName("$kind"); writer.WriteValue("Resource");
                writer.WritePropertyName("resourceId"); writer.WriteValue(resource.ResourceId);
                writer.WritePropertyName("path"); writer.WriteValue(resource.Path);
                break;
            case ExpressionValue exp:
                writer.WritePropertyName("$kind"); writer.WriteValue("Expr");
                writer.WritePropertyName("text"); writer.WriteValue(exp.Text);
                break;
            default:
                throw new JsonSerializationException("不支持的 ParamValue 子类型: " + value.GetType().Name);
        }
        writer.WriteEndObject();
    }

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        // Only null is handled before loading; any other non-object token makes JObject.Load
        // throw. Null reads back as None where the target type can hold it, else as null.
        if (reader.TokenType == JsonToken.Null) return objectType.IsInstanceOfType(ParamValue.None) ? ParamValue.None : null;
        var obj = JObject.Load(reader);
        // An object whose $kind is missing or unknown reads back as null, not None.
        return FromJObject(obj);
    }

    public static ParamValue? FromJObject(JObject obj)
    {
        var kind = (string?)obj["$kind"];
        // A missing or empty $kind returns null; NormalizeDictionary then keeps the original
        // JObject, and AssignClrProperty substitutes None.
        if (string.IsNullOrEmpty(kind)) return null;

        switch (kind)
        {
            case "Literal":
                // A missing type name defaults to String, an unparseable one also falls back to
                // String, and names match without regard to case.
                var typeName = (string?)obj["type"] ?? "String";
                var vt = Enum.TryParse<VarType>(typeName, true, out var parsed) ? parsed : VarType.String;
                var raw = obj["value"];
                // 通过 JToken.ToObject<T> 保持原生类型：
                // • 整数 / 长整 → long（避免变成 double 出现 "100.0"）
                // • 浮点 → double（科学计数等宽容）
                // • 字符串 → 保持 string
                // • 布尔 → bool
                // • 其他 → 保持为 JToken（让 VariableValueConverter 兜底）
                object? bindingValue = raw switch
                {
                    null => null,
                    { Type: JTokenType.Integer } => raw.ToObject<long>(),
                    { Type: JTokenType.Float } => raw.ToObject<double>(),
                    { Type: JTokenType.Boolean } => raw.ToObject<bool>(),
                    { Type: JTokenType.String } => raw.ToObject<string>(),
                    { Type: JTokenType.Null } => null,
                    _ => raw,
                };
                // A missing value and an explicit JSON null both give a null Value without calling
                // the converter. For example, 100 is read as long 100, not double, and is then
                // converted for the parsed VarType.
                var convertedValue = bindingValue == null ? null : VariableValueConverter.ConvertValue(vt, bindingValue);
                return new LiteralValue { Type = vt, Value = convertedValue };
            case "NodeOut":
                return new NodeOutRef
                {
                    NodeId = (Guid?)obj["nodeId"] ?? Guid.Empty,
                    PortName = (string?)obj["port"] ?? "Out"
                };
            case "Resource":
                // Missing resource fields and missing expression text become empty strings.
                return new ResourceValue
                {
                    ResourceId = (string?)obj["resourceId"] ?? string.Empty,
                    Path = (string?)obj["path"] ?? string.Empty
                };
            case "Expr":
                return new ExpressionValue { Text = (string?)obj["text"] ?? string.Empty };
            default:
                return null;
        }
    }
}
