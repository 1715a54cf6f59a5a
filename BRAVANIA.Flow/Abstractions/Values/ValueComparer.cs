/*
 * Compares two values with an operator string under a variable type. Nulls are handled first. Int,
 * Long and Double are compared as doubles, and only Double gets a tolerance. Bool and every other
 * type allow only equality operators and return an error message for the rest.
 */
using BRAVANIA.Variable.Models;
using System;

namespace BRAVANIA.Flow.Abstractions.Values
{
    /// <summary>
    /// When IsMatched is false, it can mean either a plain mismatch or an error, so IsSuccess has
    /// to be checked too.
    /// </summary>
    public readonly struct ValueComparisonResult
    {
        public ValueComparisonResult(bool isMatched, string? errorMessage = null)
        {
            IsMatched = isMatched;
            ErrorMessage = errorMessage;
        }

        public bool IsMatched { get; }
        public string? ErrorMessage { get; }
        public bool IsSuccess => ErrorMessage is null;
    }

    public static class ValueComparer
    {
        public static ValueComparisonResult Compare(object? left, object? right, string op, VarType type, double tolerance = 0.0001)
        {
            // With a null side, "==" matches only when both are null, and "!=" matches only when
            // exactly one is. Ordering operators give false with no error.
            if (left is null || right is null)
            {
                return op switch
                {
                    "==" or "=" => new ValueComparisonResult(left is null && right is null),
                    "!=" or "<>" => new ValueComparisonResult(!Equals(left, right)),
                    _ => new ValueComparisonResult(false)
                };
            }

            if (type is VarType.Int or VarType.Long or VarType.Double)
            {
                return CompareNumbers(left, right, op, type, tolerance);
            }

            if (type == VarType.Bool)
            {
                if (op is not ("==" or "=" or "!=" or "<>"))
                    return new ValueComparisonResult(false, "布尔变量仅支持 = 和 != 比较");

                // Both sides are converted to bool through VariableValueConverter before the
                // comparison.
                var l = (bool)VariableValueConverter.ConvertValue(type, left)!;
                var r = (bool)VariableValueConverter.ConvertValue(type, right)!;
                return new ValueComparisonResult(op is "==" or "=" ? l == r : l != r);
            }

            // Every type that is not numeric or Bool lands here and is compared as text.
            if (op is not ("==" or "=" or "!=" or "<>"))
                return new ValueComparisonResult(false, "字符串仅支持 = 和 != 比较");

            // A null conversion result becomes an empty string. The comparison is ordinal and
            // case-sensitive.
            var ls = VariableValueConverter.ConvertValue(VarType.String, left)?.ToString() ?? string.Empty;
            var rs = VariableValueConverter.ConvertValue(VarType.String, right)?.ToString() ?? string.Empty;
            return new ValueComparisonResult(op is "==" or "=" ? ls == rs : ls != rs);
        }

        private static ValueComparisonResult CompareNumbers(object left, object right, string op, VarType type, double tolerance)
        {
            double l = ToDouble(left, type);
            double r = ToDouble(right, type);
            // Int and Long need exact equality. For Double, a negative tolerance is clamped to 0.
            double epsilon = type == VarType.Double ? Math.Max(tolerance, 0d) : 0d;

            // The tolerance applies only to equality. With 1.00005 and 1.0 at the default 0.0001,
            // "==" is true, and ">" is also true.
            return op switch
            {
                "==" or "=" => new ValueComparisonResult(Math.Abs(l - r) <= epsilon),
                "!=" or "<>" => new ValueComparisonResult(Math.Abs(l - r) > epsilon),
                ">" => new ValueComparisonResult(l > r),
                "<" => new ValueComparisonResult(l < r),
                ">=" => new ValueComparisonResult(l >= r),
                "<=" => new ValueComparisonResult(l <= r),
                _ => new ValueComparisonResult(false)
            };
        }

        private static double ToDouble(object value, VarType type) => type switch
        {
            VarType.Int => (int)VariableValueConverter.ConvertValue(type, value)!,
            VarType.Long => (long)VariableValueConverter.ConvertValue(type, value)!,
            VarType.Double => (double)VariableValueConverter.ConvertValue(type, value)!,
            _ => 0d
        };
    }
}
