/*
 * Builds Newtonsoft.Json settings that carry ParamValueJsonConverter, either as new settings or by
 * adding the converter to settings the caller already has.
 */
using Newtonsoft.Json;
using System;
using System.Linq;

namespace BRAVANIA.Flow.Serialization;

/// <summary>
/// Flow 领域 JSON 序列化配置。
/// </summary>
public static class FlowJsonSerialization
{
    public static JsonSerializerSettings CreateParamValueSettings() => new()
    {
        Converters = { new ParamValueJsonConverter() },
    };

    public static void EnsureParamValueConverter(JsonSerializerSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // The type check keeps repeated calls on the same settings from adding a second converter.
        if (settings.Converters.Any(c => c is ParamValueJsonConverter)) return;
        settings.Converters.Add(new ParamValueJsonConverter());
    }
}
