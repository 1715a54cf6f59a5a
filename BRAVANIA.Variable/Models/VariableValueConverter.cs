/*
 * Converts arbitrary values into the runtime value for a VarType and supplies a default for each
 * type. Bool, Int, Long, Double and String are coerced by fixed rules. Vision types rely on a
 * process-wide map from VarType to CLR type; RegisterComplexType must fill that map before their
 * values can be rebuilt from JSON tokens or JSON text. ConvertValue and GetDefaultValue both send
 * vision types through IsVisionType to the complex-type helpers, and any other type passes through
 * unchanged.
 */
using System.Collections.Concurrent;
using BRAVANIA.Variable.Abstractions;

namespace BRAVANIA.Variable.Models;

/// <summary>
/// 变量值转换：基础类型强转，视觉类型序列化/反序列化。
/// </summary>
public static class VariableValueConverter
{
    /// <summary>
    /// 默认转换器实例。
    /// 功能与静态类 <see cref="VariableValueConverter"/> 完全一致。
    /// </summary>
    public static IVariableValueConverter Default { get; } = new DefaultInstance();

    /// <summary>
    /// Stateless adapter over the static methods, so registrations made through Default and through
    /// the static class land in the same shared map.
    /// </summary>
    private sealed class DefaultInstance : IVariableValueConverter
    {
        /// <inheritdoc />
        public void RegisterComplexType(VarType type, Type clrType)
            => VariableValueConverter.RegisterComplexType(type, clrType);

        /// <inheritdoc />
        public object? GetDefaultValue(VarType type)
            => VariableValueConverter.GetDefaultValue(type);

        /// <inheritdoc />
        public object? ConvertValue(VarType type, object? value)
            => VariableValueConverter.ConvertValue(type, value);

        /// <inheritdoc />
        public bool IsVisionType(VarType type)
            => VariableValueConverter.IsVisionType(type);
    }

    /// <summary>
    /// Static, so one map serves the whole process; assigning through the indexer lets a later
    /// registration for a VarType replace the earlier CLR type instead of throwing.
    /// </summary>
    private static readonly ConcurrentDictionary<VarType, Type> ComplexClrTypes = new();

    /// <summary>注册视觉类型对应的 CLR 类型，供反序列化时从 JSON 恢复正确的类型。</summary>
    public static void RegisterComplexType(VarType type, Type clrType)
    {
        ArgumentNullException.ThrowIfNull(clrType);
        ComplexClrTypes[type] = clrType;
    }

    /// <summary>获取指定类型的默认值；视觉类型不支持时返回 null。</summary>
    public static object? GetDefaultValue(VarType type)
    {
        // A vision type registered with a value type gets its zero-initialized instance. Reference
        // types, unregistered vision types and types outside the basic five all give null.
        return type switch
        {
            VarType.Bool => false,
            VarType.Int => 0,
            VarType.Long => 0L,
            VarType.Double => 0.0,
            VarType.String => string.Empty,
            _ when IsVisionType(type) => GetDefaultForComplex(type),
            _ => null
        };
    }

    /// <summary>基础类型转换：将任意值转换为目标类型。</summary>
    public static object? ConvertValue(VarType type, object? value)
    {
        // Null never reaches the converters below: null becomes 0 for Int, an empty string for
        // String, and the complex default for a vision type.
        if (value == null) return GetDefaultValue(type);

        return type switch
        {
            VarType.Bool => ToBool(value),
            VarType.Int => ToInt(value),
            VarType.Long => ToLong(value),
            VarType.Double => ToDouble(value),
            VarType.String => value.ToString() ?? string.Empty,
            _ when IsVisionType(type) => ToComplexValue(type, value),
            _ => value
        };
    }

    /// <summary>判断是否为视觉类型（Image / Region / Vision* / Result / Rect 等）。</summary>
    public static bool IsVisionType(VarType type)
    {
        return type is VarType.Image
            or VarType.Region
            or VarType.VisionPoint
            or VarType.VisionRect
            or VarType.VisionCircle
            or VarType.VisionRotatedRect
            or VarType.MatchResult
            or VarType.MultiMatchResult
            or VarType.LineResult
            or VarType.CircleResult
            or VarType.EllipseResult
            or VarType.DistanceResult
            or VarType.OcrResult
            or VarType.BarcodeResult
            or VarType.MultiBarcodeResult;
    }

    /// <summary>
    /// Tries a real bool, then bool text, then any number parsed in the current culture, where
    /// nonzero means true. "1" fails bool.TryParse but parses as 1, giving true; "abc" gives false.
    /// </summary>
    private static bool ToBool(object v)
        => v is bool b ? b
         : bool.TryParse(v.ToString(), out var bv) ? bv
         : double.TryParse(v.ToString(), out var dv) ? dv != 0
         : false;

    /// <summary>
    /// Double and long values are cast directly, so 3.9 becomes 3, but the text "3.9" fails
    /// int.TryParse and yields 0. Types not matched here go through ToString and the integer parse.
    /// </summary>
    private static int ToInt(object v)
        => v is int i ? i
         : v is short st ? st
         : v is double d ? (int)d
         : v is long l ? (int)l
         : int.TryParse(v.ToString(), out var iv) ? iv
         : 0;

    private static long ToLong(object v)
        => v is long l ? l
         : v is int i ? i
         : v is double d ? (long)d
         : long.TryParse(v.ToString(), out var lv) ? lv
         : 0L;

    private static double ToDouble(object v)
    {
        if (v is double d) return d;
        if (v is float f) return f;
        if (v is int i) return i;
        if (v is long l) return l;
        var text = v.ToString()?.Trim() ?? string.Empty;
        // Invariant culture goes first, so "1.5" reads as 1.5 on any machine. NumberStyles.Float
        // allows a sign, a decimal point and an exponent but no group separators, so "1,5" fails
        // here.
        if (double.TryParse(text,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out var inv))
            return inv;
        // The current culture is tried only afterwards; where the comma is the decimal separator
        // it reads "1,5" as 1.5.
        if (double.TryParse(text,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.CurrentCulture,
                out var cv))
            return cv;
        return 0.0;
    }

    #region Complex Type Serialization

    /// <summary>
    /// 视觉类型值转换：
    /// - 已经是目标类型 → 直返。
    /// - 来自 JSON 反序列化的 <see cref="Newtonsoft.Json.Linq.JToken"/> → 转换为注册的 CLR 类型。
    /// - JSON 字符串 → 反序列化。
    /// </summary>
    private static object? ToComplexValue(VarType type, object value)
    {
        // An unregistered vision type has no target CLR type, so the value is kept exactly as
        // given.
        if (!ComplexClrTypes.TryGetValue(type, out var clrType))
        {
            return value;
        }

        if (clrType.IsInstanceOfType(value))
        {
            return value;
        }

        if (value is Newtonsoft.Json.Linq.JToken token)
        {
            // A token that converts to null falls back to the registered type's default.
            return token.ToObject(clrType) ?? GetDefaultForClrType(clrType);
        }

        if (value is string json)
        {
            var trimmed = json.Trim();
            if (string.IsNullOrEmpty(trimmed))
            {
                return GetDefaultForClrType(clrType);
            }

            // Only text that looks like a JSON object or array is deserialized. Other non-empty
            // strings, such as "abc", and values of any other kind fall to the default below.
            if (trimmed.StartsWith("{", StringComparison.Ordinal) ||
                trimmed.StartsWith("[", StringComparison.Ordinal))
            {
                return Newtonsoft.Json.JsonConvert.DeserializeObject(trimmed, clrType)
                       ?? GetDefaultForClrType(clrType);
            }
        }

        return GetDefaultForClrType(clrType);
    }

    private static object? GetDefaultForComplex(VarType type)
    {
        if (!ComplexClrTypes.TryGetValue(type, out var clrType))
        {
            return null;
        }

        return GetDefaultForClrType(clrType);
    }

    private static object? GetDefaultForClrType(Type clrType)
    {
        // For a value type this yields its zero-initialized boxed instance; a reference type gets
        // null, so no constructor is ever required.
        return clrType.IsValueType ? Activator.CreateInstance(clrType) : null;
    }

    #endregion
}
