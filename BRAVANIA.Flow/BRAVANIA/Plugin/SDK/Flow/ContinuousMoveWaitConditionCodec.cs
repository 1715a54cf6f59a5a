using Newtonsoft.Json;
using BRAVANIA.Flow.Abstractions.Values;
using BRAVANIA.Flow.Serialization;

namespace BRAVANIA.Plugin.SDK.Flow;

/// <summary>
/// Provides a JSON serialization protocol for continuous-move wait condition bindings.
/// </summary>
/// <remarks>
/// <para>
/// This codec acts as the parsing boundary between raw string configurations and strongly-typed wait condition bindings.
/// </para>
/// </remarks>
public static class ContinuousMoveWaitConditionCodec
{
    /// <summary>
    /// Serializer settings that support polymorphic parameter values.
    /// </summary>
    private static readonly JsonSerializerSettings Settings = FlowJsonSerialization.CreateParamValueSettings();

    /// <summary>
    /// Serializes a <see cref="ContinuousMoveWaitConditionBinding"/> to a JSON string.
    /// </summary>
    public static string Serialize(ContinuousMoveWaitConditionBinding binding, Formatting formatting = Formatting.None)
    {
        // A null binding is rejected here rather than being written out as the JSON literal null.
        ArgumentNullException.ThrowIfNull(binding);
        // The shared settings carry the polymorphic handling for ParamValue. Deserialize uses the
        // same settings, so output from here reads back with the same concrete value types.
        return JsonConvert.SerializeObject(binding, formatting, Settings);
    }

    /// <summary>
    /// Deserializes a JSON string to a <see cref="ContinuousMoveWaitConditionBinding"/>.
    /// </summary>
    /// <exception cref="ArgumentException">Thrown if the JSON string is null or whitespace.</exception>
    public static ContinuousMoveWaitConditionBinding Deserialize(string json)
    {
        // Null, empty and whitespace-only input fails fast with ArgumentException instead of
        // reaching the parser.
        ArgumentException.ThrowIfNullOrWhiteSpace(json);
        // A document that is just the literal null yields null despite the non-null return type.
        // The ! only silences the nullable warning. Malformed JSON surfaces as the serializer's
        // own exception.
        return JsonConvert.DeserializeObject<ContinuousMoveWaitConditionBinding>(json, Settings)!;
    }
}

/// <summary>
/// Represents a logical condition for evaluating wait operations in a sequential move task.
/// </summary>
public sealed class ContinuousMoveWaitConditionBinding
{
    /// <summary>
    /// Defines how the full condition combines its conditional checks.
    /// </summary>
    [JsonProperty("mode")]
    public string? Mode { get; set; }

    /// <summary>
    /// Timer-based condition mode settings.
    /// </summary>
    [JsonProperty("timeMs")]
    public ContinuousMoveWaitParameterBinding? TimeMs { get; set; }

    /// <summary>
    /// Digital input (DI) resource path condition mode settings.
    /// </summary>
    [JsonProperty("di")]
    public ResourceValue? Di { get; set; }

    /// <summary>
    /// Expected value for the DI signal check.
    /// </summary>
    [JsonProperty("diExpectedValue")]
    public ContinuousMoveWaitParameterBinding? DiExpectedValue { get; set; }

    /// <summary>
    /// Digital output (DO) resource path condition mode settings.
    /// </summary>
    [JsonProperty("do")]
    public ResourceValue? Do { get; set; }

    /// <summary>
    /// Expected value for the DO signal check.
    /// </summary>
    [JsonProperty("doExpectedValue")]
    public ContinuousMoveWaitParameterBinding? DoExpectedValue { get; set; }

    /// <summary>
    /// Value/Expression evaluation condition mode's left operand.
    /// </summary>
    [JsonProperty("left")]
    public ContinuousMoveWaitParameterBinding? Left { get; set; }

    /// <summary>
    /// Value/Expression evaluation condition mode's comparison operator.
    /// </summary>
    [JsonProperty("operator")]
    public string? Operator { get; set; }

    /// <summary>
    /// Value/Expression evaluation condition mode's right operand.
    /// </summary>
    [JsonProperty("right")]
    public ContinuousMoveWaitParameterBinding? Right { get; set; }
}

/// <summary>
/// Holds a parameter value for wait mode inputs together with its source.
/// </summary>
public sealed class ContinuousMoveWaitParameterBinding
{
    /// <summary>
    /// The type of parameter source.
    /// </summary>
    [JsonProperty("source")]
    public string? Source { get; set; }

    /// <summary>
    /// The parameter value.
    /// </summary>
    [JsonProperty("value")]
    public ParamValue? Value { get; set; }
}
