/*
 * Tests how flow parameters are stored and converted. It covers the wait-condition codec round
 * trip and the ParamValue JSON converter with its "$kind" discriminator. It also covers
 * NodeParameterBinder loading, saving and normalizing ProbeNode values through a reflection-built
 * catalog. FlowResourceReferenceScanner is tested finding, reporting and rebinding resource paths
 * held in typed values, JSON objects, JSON text and lists.
 */
using BRAVANIA.Flow.Abstractions.Values;
using BRAVANIA.Flow.Models;
using BRAVANIA.Flow.Serialization;
using BRAVANIA.Flow.Services;
using BRAVANIA.Plugin.SDK.Flow;
using BRAVANIA.Variable.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Plugin.FlowNodes.IO.Nodes;

namespace BRAVANIA.Tests;

public class FlowDataTests
{
    /// <summary>
    /// A fixed id keeps node references and scanner locations predictable.
    /// </summary>
    private static readonly Guid NodeA = Guid.Parse("11111111-1111-1111-1111-111111111111");

    [Fact]
    public void Codec_RoundTripsEveryField()
    {
        // Every wait-condition slot except Do is set, using each source kind once, so the round
        // trip covers all of them and shows that an unset slot comes back null.
        var binding = new ContinuousMoveWaitConditionBinding
        {
            Mode = "all",
            TimeMs = new() { Source = "literal", Value = new LiteralValue { Type = VarType.Int, Value = 500 } },
            Di = new ResourceValue { ResourceId = "Io", Path = "X1" },
            DiExpectedValue = new() { Source = "literal", Value = new LiteralValue { Type = VarType.Bool, Value = true } },
            DoExpectedValue = new() { Source = "variable", Value = new ResourceValue { ResourceId = "FlowVariable", Path = "flag" } },
            Left = new() { Source = "node", Value = new NodeOutRef { NodeId = NodeA, PortName = "Out" } },
            Operator = ">=",
            Right = new() { Source = "expression", Value = new ExpressionValue { Text = "count + 1" } },
        };

        var json = ContinuousMoveWaitConditionCodec.Serialize(binding);
        var back = ContinuousMoveWaitConditionCodec.Deserialize(json);

        // The binding is compared by reserializing it, so equal JSON stands for equal fields.
        Assert.Equal(json, ContinuousMoveWaitConditionCodec.Serialize(back));
        Assert.Equal(500, Assert.IsType<LiteralValue>(back.TimeMs!.Value).Value);
        Assert.Equal(NodeA, Assert.IsType<NodeOutRef>(back.Left!.Value).NodeId);
        Assert.Equal(("Io", "X1"), (back.Di!.ResourceId, back.Di.Path));
        Assert.Null(back.Do);
        // Whitespace-only input is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => ContinuousMoveWaitConditionCodec.Deserialize(" "));
    }

    [Fact]
    public void ParamValueConverter_WritesAndReadsEachKind()
    {
        // One value of each kind plus None, which is written as JSON null and read back as an
        // empty value.
        ParamValue[] values =
        [
            new LiteralValue { Type = VarType.Double, Value = 2.5 },
            new NodeOutRef { NodeId = NodeA, PortName = "Code" },
            new ResourceValue { ResourceId = "Io", Path = "X1" },
            new ExpressionValue { Text = "x*2" },
            ParamValue.None,
        ];
        var settings = FlowJsonSerialization.CreateParamValueSettings();

        var json = JsonConvert.SerializeObject(values, settings);
        var back = JsonConvert.DeserializeObject<ParamValue[]>(json, settings)!;

        // The literal is written flat, with its type and value beside the discriminator.
        Assert.Contains("\"$kind\":\"Literal\",\"type\":\"Double\",\"value\":2.5", json);
        Assert.EndsWith(",null]", json);
        Assert.Equal(2.5, Assert.IsType<LiteralValue>(back[0]).Value);
        Assert.Equal("Code", Assert.IsType<NodeOutRef>(back[1]).PortName);
        Assert.Equal("X1", Assert.IsType<ResourceValue>(back[2]).Path);
        Assert.Equal("x*2", Assert.IsType<ExpressionValue>(back[3]).Text);
        Assert.True(back[4].IsEmpty);
    }

    [Fact]
    public void ParamValueConverter_FallsBackOnUnknownKindAndType()
    {
        // An unknown kind yields null, and an unknown literal type falls back to String with the
        // value kept as text, so 7 becomes "7".
        Assert.Null(ParamValueJsonConverter.FromJObject(JObject.Parse("{\"$kind\":\"Other\"}")));
        var literal = Assert.IsType<LiteralValue>(ParamValueJsonConverter.FromJObject(JObject.Parse("{\"$kind\":\"Literal\",\"type\":\"Nope\",\"value\":7}")));
        Assert.Equal((VarType.String, (object?)"7"), (literal.Type, literal.Value));
    }

    [Fact]
    public void Binder_LoadsSavesAndNormalizesParameters()
    {
        // The catalog reflects over the test assembly, which is where ProbeNode and its "Probe"
        // type live.
        var catalog = new ReflectionNodeMetadataCatalog(typeof(ProbeNode).Assembly);
        // Each entry needs a conversion: text to int, text to an enum regardless of case, a
        // NodeOut JObject to NodeOutRef, a delimited string to an array and a JArray to typed
        // items; "Retired" matches no property.
        var data = new FlowNodeData
        {
            NodeType = "Probe",
            Parameters =
            {
                ["Count"] = "42",
                ["Day"] = "friday",
                ["Value"] = JObject.Parse("{\"$kind\":\"NodeOut\",\"nodeId\":\"" + NodeA + "\",\"port\":\"Out\"}"),
                ["Tags"] = "a, b;;c|",
                ["Conditions"] = JArray.Parse("[{\"Key\":\"X1\",\"ExpectedValue\":false}]"),
                ["Retired"] = 1,
            },
        };
        var node = new ProbeNode();

        NodeParameterBinder.LoadFromData(node, data, catalog);

        Assert.Equal((42, DayOfWeek.Friday, NodeA), (node.Count, node.Day, ((NodeOutRef)node.Value).NodeId));
        // Commas, semicolons and pipes all split tags, and empty pieces and spaces are dropped.
        Assert.Equal(["a", "b", "c"], node.Tags);
        Assert.Equal(("X1", false), (node.Conditions[0].Key, node.Conditions[0].ExpectedValue));

        NodeParameterBinder.SaveToData(node, data, catalog);
        // Saving rewrites the dictionary to exactly the declared parameters in declaration order,
        // dropping Retired, and stores the list by reference.
        Assert.Equal(["Count", "Day", "Value", "Tags", "Conditions"], data.Parameters.Keys);
        Assert.Same(node.Conditions, data.Parameters["Conditions"]);

        var raw = new Dictionary<string, object?>
        {
            ["Value"] = JObject.Parse("{\"$kind\":\"Expr\",\"text\":\"a+b\"}"),
            ["Conditions"] = JArray.Parse("[{\"Key\":\"X2\"}]"),
            ["Count"] = new JValue(3),
        };
        // With metadata, JObject and JArray values become typed while a scalar JValue is left as
        // is; without metadata the JArray stays untouched.
        NodeParameterBinder.NormalizeDictionary(raw, catalog.GetByNodeType("Probe"));
        Assert.Equal("a+b", Assert.IsType<ExpressionValue>(raw["Value"]).Text);
        Assert.Equal("X2", Assert.Single(Assert.IsType<List<WaitDiConditionItem>>(raw["Conditions"])).Key);
        Assert.IsType<JValue>(raw["Count"]);

        var untyped = new Dictionary<string, object?> { ["Conditions"] = JArray.Parse("[]") };
        NodeParameterBinder.NormalizeDictionary(untyped);
        Assert.IsType<JArray>(untyped["Conditions"]);
    }

    /// <summary>
    /// Holds one resource reference in each form the scanner reads: a typed value, a "$kind"
    /// JObject, JSON text, a FlowVariable resource and a list element.
    /// </summary>
    private static FlowDef FlowWithResources() => new()
    {
        Nodes =
        [
            new FlowNodeData
            {
                Id = NodeA,
                Parameters =
                {
                    ["Di"] = new ResourceValue { ResourceId = "Io", Path = "X1" },
                    ["Obj"] = JObject.Parse("{\"$kind\":\"Resource\",\"resourceId\":\"Io\",\"path\":\"X2\"}"),
                    ["Json"] = "{\"inner\":{\"$kind\":\"Resource\",\"resourceId\":\"Cam\",\"path\":\"cam1\"}}",
                    ["Var"] = new ResourceValue { ResourceId = "FlowVariable", Path = "count" },
                    ["List"] = new List<object> { new ResourceValue { ResourceId = "Io", Path = "x1" } },
                },
            },
        ],
    };

    [Fact]
    public void Scanner_FindsTypedJsonAndTextReferences()
    {
        var scanner = new FlowResourceReferenceScanner();
        var flow = FlowWithResources();
        // Locations start with the node id in "N" format; stripping that prefix leaves the
        // parameter path.
        var prefix = $"Nodes[{NodeA:N}].Parameters.";

        var found = scanner.Scan(flow).Select(r => (r.Path, r.Location.Replace(prefix, ""))).ToArray();
        Assert.Equal([("X1", "Di"), ("X2", "Obj"), ("cam1", "Json.inner"), ("count", "Var"), ("x1", "List[0]")], found);

        // Against a set holding only "x2", the test expects X2 to count as present, the
        // FlowVariable path to be ignored, and X1 and x1 to merge into one entry with two
        // locations.
        var missing = scanner.FindMissingExternalReferences(flow, new ResourceSet(["x2"]));
        Assert.Equal(["cam1", "X1"], missing.Select(m => m.Path));
        Assert.Equal(2, missing[1].Locations.Count);
    }

    [Fact]
    public void Scanner_RebindsPathsInPlaceAndInText()
    {
        var scanner = new FlowResourceReferenceScanner();
        var flow = FlowWithResources();
        var parameters = flow.Nodes[0].Parameters;
        // Nested holds the JSON text inside a JObject, so rebinding must also reach text within
        // JSON.
        parameters["Nested"] = new JObject { ["cfg"] = (string)parameters["Json"]! };

        // The blank target for X2 is not applied, as the later assertion on Obj shows; 3 is the
        // expected number of rewrites.
        var count = scanner.RebindResourceReferences(flow, new Dictionary<string, string> { ["X1"] = "X9", ["cam1"] = "cam2", ["X2"] = " " });

        Assert.Equal(3, count);
        Assert.Equal("X9", ((ResourceValue)parameters["Di"]!).Path);
        Assert.Contains("\"path\":\"cam2\"", (string)parameters["Json"]!);
        Assert.Contains("\"path\":\"cam2\"", (string)((JObject)parameters["Nested"]!)["cfg"]!);
        Assert.Equal("X2", (string?)((JObject)parameters["Obj"]!)["path"]);
        // An empty map rewrites nothing.
        Assert.Equal(0, scanner.RebindResourceReferences(flow, new Dictionary<string, string>()));
    }
}
