/*
 * Defines ProbeNode, a test flow node that exposes FlowNodeBase's protected helpers, and tests
 * them. The tests cover default ports and results, simulated execution, condition polling,
 * whole-number resolution of parameters, safety-policy inference and ValueComparer. FlowDataTests
 * also binds parameters on ProbeNode through its attributes.
 */
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Abstractions.Metadata;
using BRAVANIA.Flow.Abstractions.Values;
using BRAVANIA.Flow.Models;
using BRAVANIA.Plugin.SDK.Flow;
using BRAVANIA.Variable.Models;
using Plugin.FlowNodes.IO.Nodes;

namespace BRAVANIA.Tests;

/// <summary>
/// The "Probe" type and Logic group are what the catalog and the safety-policy test look up.
/// </summary>
[FlowNode("Probe", FlowNodeGroup.Logic, "探针")]
public sealed class ProbeNode : FlowNodeBase
{
    /// <summary>
    /// Five parameter kinds, int, enum, ParamValue, string array and item list; their order is the
    /// key order FlowDataTests expects after saving.
    /// </summary>
    [Param] public int Count { get; set; }
    [Param] public DayOfWeek Day { get; set; }
    [Param] public ParamValue Value { get; set; } = ParamValue.None;
    [Param] public string[] Tags { get; set; } = [];
    [Param] public List<WaitDiConditionItem> Conditions { get; set; } = new();

    /// <summary>
    /// A positive Count succeeds with Count as output; anything else fails.
    /// </summary>
    public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
        => Task.FromResult(Count > 0 ? Success(Count) : Failure("Count 必须大于 0"));

    public Task<FlowNodeResult> SimulateFor(int delayMs, CancellationToken ct) => Simulate("test", delayMs, ct);

    public static Task<bool> Wait(Func<bool> condition, int timeoutMs, CancellationToken ct = default)
        => WaitUntilAsync(condition, timeoutMs, 5, ct);

    /// <summary>
    /// Returns -1 on failure and uses the label as the start of each error message.
    /// </summary>
    public static (int Value, string? ErrorMessage) ResolveInt(IFlowContext context, ParamValue value)
        => ResolveIntParameter(context, value, -1, "次数");
}

public class FlowNodeTests
{
    [Fact]
    public async Task Node_HasPortsIdentityAndResults()
    {
        var node = new ProbeNode { Count = 2 };

        Assert.Equal(["In"], node.InputPorts.Select(p => p.Name));
        // A success routes to "Out", and a failure to no port.
        Assert.Equal(["Out", "Fail"], node.OutputPorts.Select(p => p.Name));
        Assert.Equal(("Probe", "Logic"), (node.NodeType, node.Group));
        var ok = await node.ExecuteAsync(new FlowContext());
        Assert.Equal((true, (object?)2, "Out"), (ok.Success, ok.Output, ok.NextPortName));
        node.Count = 0;
        var failed = await node.ExecuteAsync(new FlowContext());
        Assert.Equal((false, "Count 必须大于 0", (string?)null), (failed.Success, failed.ErrorMessage, failed.NextPortName));
    }

    [Fact]
    public async Task Simulate_SucceedsOrTurnsCancelIntoFailure()
    {
        var node = new ProbeNode();
        // Zero delay succeeds; a cancel during a long delay gives a failed result, not an
        // exception.
        Assert.True((await node.SimulateFor(0, default)).Success);

        using var cts = new CancellationTokenSource(20);
        var cancelled = await node.SimulateFor(5000, cts.Token);
        Assert.Equal((false, "模拟执行已取消。"), (cancelled.Success, cancelled.ErrorMessage));
    }

    [Fact]
    public async Task WaitUntil_ReturnsOnConditionTimesOutOrThrowsOnCancel()
    {
        var calls = 0;
        // The condition is true on its third call; a short or negative timeout returns false,
        // while a cancelled token throws, unlike Simulate.
        Assert.True(await ProbeNode.Wait(() => ++calls == 3, 2000));
        Assert.False(await ProbeNode.Wait(() => false, 30));
        Assert.False(await ProbeNode.Wait(() => false, -5));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ProbeNode.Wait(() => false, 5000, new CancellationToken(true)));
    }

    [Fact]
    public void ResolveIntParameter_AcceptsWholeNumbersFromEachKind()
    {
        var context = new FlowContext();
        var source = Guid.NewGuid();
        // The output is stored under port "Out", and the NodeOutRef below names no port yet still
        // finds it.
        context.NodeOutputs[(source, "Out")] = 8L;
        context.Variables["count"] = "5";

        // A double within a tiny margin of a whole number, text in a variable, a long output and
        // an expression all resolve; 3.0000000001 gives 3.
        Assert.Equal((3, null), ProbeNode.ResolveInt(context, new LiteralValue { Type = VarType.Double, Value = 3.0000000001 }));
        Assert.Equal((5, null), ProbeNode.ResolveInt(context, new ResourceValue { ResourceId = "FlowVariable", Path = "count" }));
        Assert.Equal((8, null), ProbeNode.ResolveInt(context, new NodeOutRef { NodeId = source }));
        Assert.Equal((12, null), ProbeNode.ResolveInt(context, new ExpressionValue { Text = "12" }));
    }

    [Fact]
    public void ResolveIntParameter_RejectsUnsetFractionalAndOutOfRange()
    {
        var context = new FlowContext();

        // An unset value and a missing variable both read as not set; 1.9 is fractional, and
        // 2147483648 is one past int.MaxValue, each returning -1.
        Assert.Equal((-1, "次数未设置"), ProbeNode.ResolveInt(context, ParamValue.None));
        Assert.Equal((-1, "次数未设置"), ProbeNode.ResolveInt(context, new ResourceValue { ResourceId = "FlowVariable", Path = "missing" }));
        Assert.Equal((-1, "次数必须为整数: 1.9"), ProbeNode.ResolveInt(context, new LiteralValue { Type = VarType.Double, Value = 1.9 }));
        Assert.Equal((-1, "次数超出整数范围: 2147483648"), ProbeNode.ResolveInt(context, new LiteralValue { Type = VarType.Long, Value = 2147483648L }));
    }

    [Fact]
    public void SafetyPolicy_InfersFromGroupThenTypeTokens()
    {
        var node = new ProbeNode();
        Assert.Equal(FlowNodeGroup.Logic, FlowNodeGroupInfo.Parse(node.Group));
        Assert.Equal(FlowNodeSafetyPolicy.None, FlowNodeSafetyPolicyInference.Infer(node.NodeType, node.Group));

        // The same Move type is Required in Process but Optional in "socket"; within
        // EquipmentMotion, GetPosition is Optional while MoveAxis is None; a null type with an
        // unknown group gives None.
        Assert.Equal(FlowNodeSafetyPolicy.Required, FlowNodeSafetyPolicyInference.Infer("Move", "Process"));
        Assert.Equal(FlowNodeSafetyPolicy.Required, FlowNodeSafetyPolicyInference.Infer("制程检查", FlowNodeGroup.Logic));
        Assert.Equal(FlowNodeSafetyPolicy.None, FlowNodeSafetyPolicyInference.Infer("ReadValue", FlowNodeGroup.Logic));
        Assert.Equal(FlowNodeSafetyPolicy.Optional, FlowNodeSafetyPolicyInference.Infer("Move", "socket"));
        Assert.Equal(FlowNodeSafetyPolicy.Optional, FlowNodeSafetyPolicyInference.Infer("GetPosition", FlowNodeGroup.EquipmentMotion));
        Assert.Equal(FlowNodeSafetyPolicy.None, FlowNodeSafetyPolicyInference.Infer("MoveAxis", FlowNodeGroup.EquipmentMotion));
        Assert.Equal(FlowNodeSafetyPolicy.None, FlowNodeSafetyPolicyInference.Infer(null, "no such group"));
    }

    [Fact]
    public void ValueComparer_ComparesByKind()
    {
        // Doubles match within a small default margin while ints ignore the tolerance argument;
        // text is parsed to the declared kind, so "3" and "true" compare as a number and a
        // boolean.
        Assert.True(ValueComparer.Compare(1.00005, "1.0", "==", VarType.Double).IsMatched);
        Assert.False(ValueComparer.Compare(1, 2, "==", VarType.Int, tolerance: 5).IsMatched);
        Assert.True(ValueComparer.Compare(5L, "3", ">", VarType.Long).IsMatched);
        Assert.False(ValueComparer.Compare(2, 3, ">=", VarType.Int).IsMatched);
        Assert.True(ValueComparer.Compare("true", true, "=", VarType.Bool).IsMatched);
        // Ordering on booleans returns an error, "<>" means not equal for strings, and "<" on
        // strings is not a success.
        Assert.Equal("布尔变量仅支持 = 和 != 比较", ValueComparer.Compare(true, false, ">", VarType.Bool).ErrorMessage);
        Assert.True(ValueComparer.Compare("a", "b", "<>", VarType.String).IsMatched);
        Assert.False(ValueComparer.Compare("a", "b", "<", VarType.String).IsSuccess);
        // Nulls equal each other and differ from values; ordering against null is a successful
        // non-match.
        Assert.True(ValueComparer.Compare(null, null, "==", VarType.Int).IsMatched);
        Assert.True(ValueComparer.Compare(null, 1, "!=", VarType.Int).IsMatched);
        Assert.Equal((false, true), (ValueComparer.Compare(null, 1, ">", VarType.Int).IsMatched, ValueComparer.Compare(null, 1, ">", VarType.Int).IsSuccess));
    }
}
