// Host stand-ins for what the flow host hands to the Flow library: the node metadata catalogue
// (built by reflection from [FlowNode] classes), a run context and a resource catalogue.
using System.Reflection;
using BRAVANIA.Core.Resources;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Abstractions.Metadata;

namespace BRAVANIA.Plugin.SDK.Flow;

/// <summary>Node descriptors of the [FlowNode] classes in the given assemblies, with their [Param] properties.</summary>
public sealed class ReflectionNodeMetadataCatalog(params Assembly[] assemblies) : INodeMetadataCatalog
{
    private readonly Dictionary<string, NodeDescriptor> _nodes = assemblies
        .SelectMany(assembly => assembly.GetTypes())
        .Select(type => (Type: type, Node: type.GetCustomAttribute<FlowNodeAttribute>(inherit: false)))
        .Where(entry => entry.Node != null)
        .ToDictionary(entry => entry.Node!.NodeType, entry => new NodeDescriptor
        {
            Parameters = entry.Type.GetProperties()
                .Where(property => property.IsDefined(typeof(ParamAttribute)))
                .Select(property => new ParamDescriptor { Name = property.Name, ClrType = property.PropertyType, Property = property })
                .ToArray(),
        });

    /// <inheritdoc />
    public NodeDescriptor? GetByNodeType(string nodeType) => _nodes.GetValueOrDefault(nodeType);
}

/// <summary>A run context over node outputs and variables held in memory.</summary>
public sealed class FlowContext : IFlowContext
{
    /// <summary>Node outputs by node and port.</summary>
    public Dictionary<(Guid NodeId, string Port), object?> NodeOutputs { get; } = new();

    /// <summary>Variable values by name.</summary>
    public Dictionary<string, object?> Variables { get; } = new();

    /// <inheritdoc />
    public object? GetNodeOutput(Guid nodeId, string portName) => NodeOutputs.GetValueOrDefault((nodeId, portName));

    /// <inheritdoc />
    public object? GetVariable(string name) => Variables.GetValueOrDefault(name);
}

/// <summary>A resource catalogue over a set of paths.</summary>
public sealed class ResourceSet(IEnumerable<string> paths) : IResources
{
    private readonly HashSet<string> _paths = new(paths, StringComparer.OrdinalIgnoreCase);

    /// <inheritdoc />
    public bool Exists(string path) => _paths.Contains(path);
}
