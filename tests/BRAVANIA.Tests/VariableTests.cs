using BRAVANIA.Variable.Evaluation;

namespace BRAVANIA.Tests;

public class VariableTests
{
    [Fact]
    public void ScaleFormula_EvaluatesInputAndRejectsUnknownName()
    {
        Assert.Equal(7, ScaleFormulaEvaluator.Evaluate("2*x+1", 3));
        Assert.Throws<FormatException>(() => ScaleFormulaEvaluator.Evaluate("foo+1", 3));
    }
}
