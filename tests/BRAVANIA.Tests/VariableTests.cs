/*
 * Checks the variable subsystem. ScaleFormulaEvaluator parses and evaluates formulas over one
 * input value. VariableValueConverter converts raw values and restores registered vision types.
 * VariableTypeRegistry lists, looks up and registers type descriptors and normalizes a category
 * and type selection. Vision types registered through the static entry point are visible through
 * Default and the other way round, so registrations carry over into later conversions.
 */
using BRAVANIA.Variable.Abstractions;
using BRAVANIA.Variable.Evaluation;
using BRAVANIA.Variable.Models;
using BRAVANIA.Variable.Services;
using Newtonsoft.Json.Linq;

namespace BRAVANIA.Tests;

public class VariableTests
{
    [Fact]
    public void ScaleFormula_EvaluatesInputAndRejectsUnknownName()
    {
        // With x = 3, 2*x+1 gives 7; an unknown name throws FormatException.
        Assert.Equal(7, ScaleFormulaEvaluator.Evaluate("2*x+1", 3));
        Assert.Throws<FormatException>(() => ScaleFormulaEvaluator.Evaluate("foo+1", 3));
    }

    [Fact]
    public void ScaleFormula_FollowsPrecedenceAliasesAndFunctions()
    {
        Assert.Equal(14, ScaleFormulaEvaluator.Evaluate("2 + 3 * 4", 0));
        // Subtraction is left-associative: (10-4)-3 = 3. Power is right-associative: 2^(3^2) = 2^9
        // = 512. Unary minus binds tighter than ^, so (-2)^2 = 4.
        Assert.Equal(3, ScaleFormulaEvaluator.Evaluate("10 - 4 - 3", 0));
        Assert.Equal(512, ScaleFormulaEvaluator.Evaluate("2 ^ 3 ^ 2", 0));
        Assert.Equal(4, ScaleFormulaEvaluator.Evaluate("-2^2", 0));
        Assert.Equal(1, ScaleFormulaEvaluator.Evaluate("+-+-1", 0));
        // Compared to 12 decimal places; numbers may start with a dot and use an exponent.
        Assert.Equal(0.0015, ScaleFormulaEvaluator.Evaluate(".5 * 3e-3", 0), 12);
        // raw, ENG, v and ai all name the input, so with 3 the sum is 12. Math.PI and e name the
        // constants.
        Assert.Equal(12, ScaleFormulaEvaluator.EvaluateForward("raw + ENG + v + ai", 3));
        Assert.Equal(Math.PI + Math.E, ScaleFormulaEvaluator.EvaluateInverse("Math.PI + e", 1));
        // max(1, 5, 3) = 5 plus clamp(15, 0, 4) = 4 gives 9. A space may follow a function name,
        // and a blank formula returns the input unchanged.
        Assert.Equal(9, ScaleFormulaEvaluator.Evaluate("max(1, x, 3) + clamp(15, 0, 4)", 5));
        Assert.Equal(1024, ScaleFormulaEvaluator.Evaluate("pow (2, 10)", 0));
        Assert.Equal(2.5, ScaleFormulaEvaluator.Evaluate("round(2.54, 1)", 0));
        Assert.Equal(8, ScaleFormulaEvaluator.Evaluate("  ", 8));
    }

    [Fact]
    public void ScaleFormula_ReportsErrors()
    {
        // Each is a parse error: adjacent numbers, an unclosed parenthesis, two decimal points, a
        // leading binary operator, wrong argument counts, an unknown function, and a semicolon as
        // separator.
        foreach (var formula in new[] { "2 3", "(1+2", "1.2.3", "*2", "sqrt(1, 2)", "min()", "round(1,2,3)", "nope(1)", "max(1;2)" })
            Assert.Throws<FormatException>(() => ScaleFormulaEvaluator.Evaluate(formula, 1));
        // Failures during evaluation throw InvalidOperationException instead: dividing by x = 0,
        // or sqrt of -1.
        Assert.Throws<InvalidOperationException>(() => ScaleFormulaEvaluator.Evaluate("1/x", 0));
        Assert.Throws<InvalidOperationException>(() => ScaleFormulaEvaluator.Evaluate("sqrt(x)", -1));

        // TryValidate accepts 1/x, which fails only for x = 0, and leaves the error null. "1 +"
        // fails with a message starting "Expected number".
        Assert.True(ScaleFormulaEvaluator.TryValidate("1/x", out var none));
        Assert.Null(none);
        Assert.False(ScaleFormulaEvaluator.TryValidate("1 +", out var error));
        Assert.StartsWith("Expected number", error);
    }

    /// <summary>
    /// VisionPoint is a struct, so its default is a zeroed value; VisionCircle is a class.
    /// </summary>
    public struct VisionPoint
    {
        public double X { get; set; }
        public double Y { get; set; }
    }

    public sealed class VisionCircle
    {
        public double Radius { get; set; }
    }

    [Fact]
    public void Converter_ConvertsBasicKindsAndDefaults()
    {
        // Bool: "True" and the nonzero "2" give true, and the unparseable "maybe" gives false.
        // Int: 3.9 gives 3, not 4, and "x" falls back to 0.
        Assert.Equal(true, VariableValueConverter.ConvertValue(VarType.Bool, "True"));
        Assert.Equal(true, VariableValueConverter.ConvertValue(VarType.Bool, "2"));
        Assert.Equal(false, VariableValueConverter.ConvertValue(VarType.Bool, "maybe"));
        Assert.Equal(3, VariableValueConverter.ConvertValue(VarType.Int, 3.9));
        Assert.Equal(12, VariableValueConverter.ConvertValue(VarType.Int, "12"));
        Assert.Equal(0, VariableValueConverter.ConvertValue(VarType.Int, "x"));
        Assert.Equal(5L, VariableValueConverter.ConvertValue(VarType.Long, 5));
        Assert.Equal(1.5, VariableValueConverter.ConvertValue(VarType.Double, " 1.5 "));
        Assert.Equal("12", VariableValueConverter.ConvertValue(VarType.String, 12));
        // Null becomes an empty string for String. The defaults are false, 0, 0L, 0.0 and "",
        // while OcrResult has a null default.
        Assert.Equal(string.Empty, VariableValueConverter.ConvertValue(VarType.String, null));
        Assert.Equal([false, 0, 0L, 0.0, ""], new[] { VarType.Bool, VarType.Int, VarType.Long, VarType.Double, VarType.String }
            .Select(VariableValueConverter.GetDefaultValue));
        Assert.Null(VariableValueConverter.GetDefaultValue(VarType.OcrResult));
        Assert.False(VariableValueConverter.IsVisionType(VarType.Double));
    }

    [Fact]
    public void Converter_RestoresRegisteredVisionTypes()
    {
        VariableValueConverter.RegisterComplexType(VarType.VisionPoint, typeof(VisionPoint));
        VariableValueConverter.Default.RegisterComplexType(VarType.VisionCircle, typeof(VisionCircle));

        // Accepts JSON text with leading space or a ready JObject. Invalid JSON falls back to
        // default(VisionPoint), a non-JSON input for the class type gives null, and an
        // unregistered OcrResult input is returned as the same reference.
        Assert.Equal(2.0, ((VisionPoint)VariableValueConverter.ConvertValue(VarType.VisionPoint, " {\"X\":1,\"Y\":2}")!).Y);
        Assert.Equal(4.0, ((VisionCircle)VariableValueConverter.ConvertValue(VarType.VisionCircle, JObject.Parse("{\"Radius\":4}"))!).Radius);
        Assert.Equal(default(VisionPoint), VariableValueConverter.ConvertValue(VarType.VisionPoint, "not json"));
        Assert.Equal(default(VisionPoint), VariableValueConverter.Default.GetDefaultValue(VarType.VisionPoint));
        Assert.Null(VariableValueConverter.ConvertValue(VarType.VisionCircle, 42));
        var raw = new object();
        Assert.Same(raw, VariableValueConverter.ConvertValue(VarType.OcrResult, raw));
    }

    [Fact]
    public void Registry_ListsCoreTypesAndCategoriesInOrder()
    {
        var registry = new VariableTypeRegistry();

        // Core ids come first in this order, out of 20 registered VarTypes.
        Assert.Equal(["string", "bool", "int", "long", "double", "image"], registry.GetTypeIds().Take(6));
        Assert.Equal(20, registry.GetRegisteredVarTypes().Count);
        // Lookup trims and ignores case, so " INT " finds int. An unknown name maps to
        // VarType.String.
        Assert.True(registry.TryGet(" INT ", out var descriptor));
        Assert.Equal(("int", "整数", "Basic"), (descriptor!.TypeId, descriptor.ResolveDisplayName(), registry.ResolveCategoryId("Int")));
        Assert.Equal((VarType.Double, VarType.String), (registry.ToVarType("Double"), registry.ToVarType("unknown")));
        Assert.Equal(("visionPoint", "bool"), (registry.FromVarType(VarType.VisionPoint), registry.FromVarType(VarType.Bool)));

        // The id " axis " is trimmed and shows as "axis". The new Custom category sorts after
        // FlowControl and before Other, with SortOrder 50. A descriptor without a category goes to
        // Other. After counter is registered with VarType.Int, FromVarType(Int) returns counter
        // instead of int. A blank id throws ArgumentException.
        registry.Register(new VariableTypeDescriptor { TypeId = " axis ", Category = "Custom", SortOrder = 5 });
        registry.Register(new VariableTypeDescriptor { TypeId = "counter", VarType = VarType.Int, SortOrder = 300 });
        Assert.Equal(["Basic", "Vision", "Motion", "FlowControl", "Custom", "Other"], registry.GetCategories().Select(c => c.CategoryId));
        Assert.Equal(50, registry.GetCategories().Single(c => c.CategoryId == "Custom").SortOrder);
        // The category lookup ignores case: "custom" finds Custom.
        Assert.Equal("axis", Assert.Single(registry.GetTypeItemsByCategory("custom")).DisplayName);
        Assert.Equal(("Other", "counter"), (registry.ResolveCategoryId("counter"), registry.FromVarType(VarType.Int)));
        Assert.Throws<ArgumentException>(() => registry.Register(new VariableTypeDescriptor { TypeId = " " }));
    }

    [Fact]
    public void NormalizeSelection_FallsBackTheSameWayInRegistryAndHelper()
    {
        var registry = new VariableTypeRegistry();
        // A null category is taken from the type, and a known type keeps its spelling ("INT"). A
        // type outside the chosen category becomes that category's image (Vision with int). An
        // unknown type resets the selection to Basic and string, even when Motion was chosen.
        var cases = new (string? Category, string Type, string ExpectedCategory, string ExpectedType)[]
        {
            (null, "double", "Basic", "double"),
            (null, "INT", "Basic", "INT"),
            ("Vision", "int", "Vision", "image"),
            ("Motion", "x", "Basic", "string"),
            (null, "unknown", "Basic", "string"),
        };

        // The registry method and VariableTypeSelection.Normalize must agree on every case.
        foreach (var (category, type, expectedCategory, expectedType) in cases)
        {
            Assert.Equal((expectedCategory, expectedType), registry.NormalizeSelection(category, type));
            Assert.Equal((expectedCategory, expectedType), VariableTypeSelection.Normalize(registry, category, type));
        }
    }
}
