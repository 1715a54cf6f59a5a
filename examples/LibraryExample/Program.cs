// Library example: calls each public job of BRAVANIA.Flow and BRAVANIA.Variable once and prints
// what it returns. The first argument may name a flow project folder (default: the Teaching
// template, from the repository root).
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Abstractions.Metadata;
using BRAVANIA.Flow.Abstractions.Values;
using BRAVANIA.Flow.Models;
using BRAVANIA.Flow.Serialization;
using BRAVANIA.Flow.Services;
using BRAVANIA.Plugin.SDK.Flow;
using BRAVANIA.Variable.Evaluation;
using BRAVANIA.Variable.Models;
using BRAVANIA.Variable.Services;
using Newtonsoft.Json;

// Flow: node base, parameters bound from saved data, safety policy.
var catalog = new ReflectionNodeMetadataCatalog(typeof(EchoNode).Assembly);
// The parameter key "Value" matches EchoNode's property name. ResourceId "FlowVariable" makes
// ResourceValue.Resolve treat Path "code" as a variable name instead of returning the text "code".
var data = new FlowNodeData { NodeType = "Echo", Parameters = { ["Value"] = new ResourceValue { ResourceId = "FlowVariable", Path = "code" } } };
// "Echo" is the NodeType declared in EchoNode's FlowNode attribute. The dictionary is normalized
// against that descriptor before any node is bound from it.
NodeParameterBinder.NormalizeDictionary(data.Parameters, catalog.GetByNodeType("Echo"));
var node = new EchoNode();
NodeParameterBinder.LoadFromData(node, data, catalog);
// Once Value is bound, EchoNode resolves it through ResourceValue.Resolve. That method asks this
// context for variable "code" and converts the result to String.
var context = new FlowContext { Variables = { ["code"] = "ABC123" } };
var result = await node.ExecuteAsync(context);
Console.WriteLine($"节点 {node.NodeType}/{node.Group} 端口 {string.Join(",", node.OutputPorts.Select(p => p.Name))}: {result.Success} {result.Output} -> {result.NextPortName}");
Console.WriteLine($"安全策略: {FlowNodeSafetyPolicyInference.Infer(node.NodeType, node.Group)}, ReadProcessData: {FlowNodeSafetyPolicyInference.Infer("ReadProcessData", FlowNodeGroup.Vision)}");
// Writes the node's current parameter values back into the same data.Parameters dictionary that
// was loaded above, and the next line prints it as JSON.
NodeParameterBinder.SaveToData(node, data, catalog);
Console.WriteLine($"保存参数: {JsonConvert.SerializeObject(data.Parameters, FlowJsonSerialization.CreateParamValueSettings())}");

// Flow: comparison, codec, project folder, resource references.
Console.WriteLine($"比较 1.00005 == 1: {ValueComparer.Compare(1.00005, "1", "==", VarType.Double).IsMatched}");
// Mode "di" is paired with a resource reference to input X1 on the "Io" resource.
var binding = new ContinuousMoveWaitConditionBinding { Mode = "di", Di = new ResourceValue { ResourceId = "Io", Path = "X1" } };
// Prints the serialized text and then the Di path read back from that same text, so a round trip
// that keeps the resource prints X1.
Console.WriteLine($"等待条件: {ContinuousMoveWaitConditionCodec.Serialize(binding)} -> {ContinuousMoveWaitConditionCodec.Deserialize(ContinuousMoveWaitConditionCodec.Serialize(binding)).Di!.Path}");
// A relative default path resolves against the current working directory, so the default works
// only from that directory; otherwise pass a folder.
var project = FlowProjectFolderReader.Load(args.Length > 0 ? args[0] : "Plugin.Machine.Teaching/Templates/TeachingDemoFlow");
// AllFlows prints device flows first and then each station's flows.
Console.WriteLine($"工程 {project.Name}: {string.Join(", ", project.AllFlows.Select(f => f.Name))}");
// Both parameters hold an Io resource reference, Di as a ResourceValue object and Do as its JSON
// text. The scan output shows whether both stored forms are found.
var flow = new FlowDef { Nodes = [new FlowNodeData { Parameters = { ["Di"] = new ResourceValue { ResourceId = "Io", Path = "X1" }, ["Do"] = "{\"$kind\":\"Resource\",\"resourceId\":\"Io\",\"path\":\"Y1\"}" } }] };
var scanner = new FlowResourceReferenceScanner();
// The known set holds only X1, so Y1 is the reference that can be reported as missing.
Console.WriteLine($"资源引用: {string.Join(", ", scanner.Scan(flow).Select(r => r.Path))}; 缺失: {string.Join(", ", scanner.FindMissingExternalReferences(flow, new ResourceSet(["X1"])).Select(r => r.Path))}");
// The map renames Y1 to Y2. The line prints the count returned by the rebind and then the Do
// parameter, which was stored as text, as it stands afterwards.
Console.WriteLine($"重绑定 {scanner.RebindResourceReferences(flow, new Dictionary<string, string> { ["Y1"] = "Y2" })} 个参数: {flow.Nodes[0].Parameters["Do"]}");

// Variable: scale formulas, value conversion, type registry and selection.
Console.WriteLine($"公式 2*x+1 (x=3) = {ScaleFormulaEvaluator.EvaluateForward("2*x+1", 3)}, 校验 1/x: {ScaleFormulaEvaluator.TryValidate("1/x", out _)}");
Console.WriteLine($"转换 \"12\" -> Int {VariableValueConverter.ConvertValue(VarType.Int, "12")}, 默认 Double {VariableValueConverter.GetDefaultValue(VarType.Double)}");
var registry = new VariableTypeRegistry();
Console.WriteLine($"分类: {string.Join(", ", registry.GetCategories().Select(c => c.DisplayName))}");
// The type is given in lowercase ("int"), and the second call passes a null category, so each
// selection has to be normalized into a valid category and type pair.
Console.WriteLine($"选择 (Vision, int) -> {registry.NormalizeSelection("Vision", "int")}, {VariableTypeSelection.Normalize(registry, null, "double")}");

/// <summary>Outputs its parameter value.</summary>
[FlowNode("Echo", FlowNodeGroup.Logic, "回显")]
internal sealed class EchoNode : FlowNodeBase
{
    /// <summary>The value to output.</summary>
    [Param(Label = "值")]
    public ParamValue Value { get; set; } = ParamValue.None;

    /// <inheritdoc />
    public override Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
        => Task.FromResult(Success(Value.Resolve(context, VarType.String)));
}
