// Example host: does the part of the platform that loads the plug-ins. It reads devices.json,
// registers the host's services on the Prism stand-in container, loads the CodeReader, Cylinder and
// Teaching modules, builds the part tree, then runs one job of each plug-in and prints the results.
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Core.Events;
using BRAVANIA.Equipment.Capabilities;
using BRAVANIA.Equipment.Operation;
using BRAVANIA.Equipment.Parts;
using BRAVANIA.Equipment.Recipes;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Actions;
using BRAVANIA.Flow.Models;
using BRAVANIA.Flow.Serialization;
using BRAVANIA.Flow.Services;
using BRAVANIA.Plugin.SDK;
using BRAVANIA.Plugin.SDK.Flow;
using BRAVANIA.Plugin.SDK.Registration;
using BRAVANIA.UI.Foundation.Localization;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Plugin.Component.CodeReader;
using Plugin.Component.CodeReader.Nodes;
using Plugin.Component.Cylinder;
using Plugin.Machine.Teaching;
using Prism.Ioc;
using Prism.Modularity;

var file = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "devices.json");
var devices = JsonConvert.DeserializeObject<DeviceFile>(File.ReadAllText(file))!;

var io = new IoBoard();
foreach (var wire in devices.Wiring)
    io.Wire(wire.Input, wire.Output, wire.Inverted);

var container = new ContainerExtension();
var services = new ServiceCollection();
services.AddSingleton<ILogService, ConsoleLogService>();
services.AddSingleton<ISDMEventBus, InMemoryEventBus>();
services.AddSingleton<ICommService>(new TcpCommService(devices.Channels));
services.AddSingleton<ILocalizationService, LocalizationService>();
services.AddSingleton(io);
services.AddSingleton<DevicePartTree>();
services.AddSingletonAlias<IDevicePartTree, DevicePartTree>();
services.AddSingleton<IFlowProjectStorageService, FlowProjectStorageService>();
container.Populate(services);

IModule[] modules = [new CodeReaderModule(), new CylinderModule(), new MachineModule()];
foreach (var module in modules)
    module.RegisterTypes(container);
foreach (var module in modules)
    module.OnInitialized(container);
container.Resolve<DevicePartTree>().Build(devices.Parts);

// CodeReader: the flow node, its parameters bound from saved node data naming the declared scanner.
var node = container.Resolve<CodeReaderNode>();
var nodeData = new FlowNodeData
{
    NodeType = node.NodeType,
    Parameters = { ["CodeReaderPath"] = devices.Parts.First(p => p.Type == "TcpTriggerScanner").Path, ["TimeoutMs"] = 3000 },
};
NodeParameterBinder.LoadFromData(node, nodeData, new ReflectionNodeMetadataCatalog(typeof(CodeReaderNode).Assembly));
var read = await node.ExecuteAsync(new FlowContext());
Console.WriteLine(read.Success ? $"读码成功: {read.Output}" : $"读码失败: {read.ErrorCode} {read.ErrorMessage}");

// Cylinder: extend, then retract, through the flow actions.
var cylinder = container.Resolve<IDevicePartTree>().Tree.Find(devices.Parts.First(p => p.Type == "Cylinder").Path)!;
var ctx = new ActionCtx(new OperationHandle());
var extended = await ((ICylinderActions)cylinder).Extend(ctx, CancellationToken.None);
Console.WriteLine($"气缸伸出: {Show(extended)}，状态 {((ICylinder)cylinder).State}");
var retracted = await ((ICylinderActions)cylinder).Retract(ctx, CancellationToken.None);
Console.WriteLine($"气缸缩回: {Show(retracted)}，状态 {((ICylinder)cylinder).State}");

// Teaching: a new flow project from the bundled template.
var project = container.Resolve<IFlowProjectTemplateProvider>().CreateFlowProject();
Console.WriteLine($"Flow 工程: {project.Name}（机型 {project.MachineTypeId}，主流程 {project.MainFlowName}）");
foreach (var flow in project.AllFlows)
    Console.WriteLine($"  流程 {flow.Name} [{flow.Category}]: {string.Join(" -> ", flow.Nodes.Select(n => n.Name))}");

// Teaching: the recipe, with the X axis target position set.
var recipe = container.Resolve<IMachineRecipeProvider>().CreateRecipe();
recipe.GetRecipePart(0).SetRecipeItem(0, "12.5");
for (var i = 0; i < recipe.RecipeParts.Count; i++)
{
    var part = recipe.GetRecipePart(i);
    var items = part.RecipeItems.Select((item, index) => $"{item.DisplayName}={part.GetRecipeItem(index)}{item.Unit}");
    Console.WriteLine($"  配方 {recipe.RecipeParts[i].DisplayName}: {string.Join(", ", items)}");
}

return 0;

static string Show(EqpCommandResult result) => result.IsSuccess ? $"{result.Status}" : $"{result.Status} {result.Code} {result.Message}";

/// <summary>The host's device file.</summary>
internal sealed class DeviceFile
{
    public Dictionary<string, string> Channels { get; set; } = new();
    public List<Wire> Wiring { get; set; } = new();
    public List<PartDeclaration> Parts { get; set; } = new();
}

/// <summary>An IO board input that follows an output.</summary>
internal sealed record Wire(string Input, string Output, bool Inverted = false);
