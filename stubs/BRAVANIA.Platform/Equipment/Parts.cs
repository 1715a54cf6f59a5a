// Host stand-ins for the equipment part model: parts, the part tree built from part declarations,
// IO ports and an in-memory IO board. The board's wiring (a DI following a DO) stands in for the
// physical devices and the simulation board.
using System.Reflection;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Core.Events;
using BRAVANIA.Equipment.Capabilities;
using BRAVANIA.Equipment.Events;

namespace BRAVANIA.Equipment.Parts;

/// <summary>A part of the device tree.</summary>
public interface IPart : IEquipmentCapability
{
    /// <summary>Full path in the device tree.</summary>
    string Path { get; }

    /// <summary>Name shown to the operator.</summary>
    string DisplayName { get; }
}

/// <summary>Base of every part; the part tree creates and initialises it from a declaration.</summary>
public abstract class PartBase : IPart
{
    private IReadOnlyDictionary<string, string> _ports = new Dictionary<string, string>();

    /// <inheritdoc />
    public string Path { get; private set; } = string.Empty;

    /// <inheritdoc />
    public string DisplayName { get; private set; } = string.Empty;

    /// <summary>Reference of the part: its path.</summary>
    public string Reference => Path;

    /// <summary>Declared parameters.</summary>
    public IReadOnlyDictionary<string, string> Params { get; private set; } = new Dictionary<string, string>();

    /// <summary>The communication service the part uses.</summary>
    public ICommService Communication { get; protected set; } = null!;

    /// <summary>The key declared for a port (a channel key or an IO point); empty when undeclared.</summary>
    protected string GetPortKey(string name) => _ports.TryGetValue(name, out var key) ? key : string.Empty;

    /// <summary>Runs once the part's declaration, ports and communication are set.</summary>
    protected virtual void OnInitialize()
    {
    }

    /// <summary>Runs a command; an exception other than a cancellation becomes a fault with <paramref name="failureCode"/>.</summary>
    protected async ValueTask<EqpCommandResult> RunCommandAsync(
        string failureCode,
        CancellationToken cancellationToken,
        Func<CancellationToken, Task<EqpCommandResult>> body)
    {
        try
        {
            return await body(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return EqpCommandResult.Faulted(Path, failureCode, ex.Message, ex);
        }
    }

    internal void Initialize(PartDeclaration declaration, ICommService? communication, IoBoard io)
    {
        Path = declaration.Path;
        DisplayName = declaration.DisplayName;
        Params = declaration.Params;
        _ports = declaration.Ports;
        Communication = communication!;
        foreach (var property in GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            if (!property.PropertyType.IsGenericType || property.PropertyType.GetGenericTypeDefinition() != typeof(Port<>))
                continue;
            var point = GetPortKey(property.Name);
            var reason = point.Length > 0 ? null
                : property.IsDefined(typeof(OptionalPortAttribute)) ? "可选端口未声明" : "端口未声明";
            var port = Activator.CreateInstance(property.PropertyType, BindingFlags.Instance | BindingFlags.NonPublic, null,
                [point.Length > 0 ? point : $"{Path}.{property.Name}", point.Length > 0 ? io : null, reason], null);
            property.SetValue(this, port);
        }
        OnInitialize();
    }
}

/// <summary>Marks a port that may stay unbound.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class OptionalPortAttribute : Attribute
{
}

/// <summary>Digital output kind.</summary>
public sealed class Do
{
}

/// <summary>Digital input kind.</summary>
public sealed class Di
{
}

/// <summary>An IO port of a part, bound to a point of the IO board or unbound.</summary>
public sealed class Port<T>
{
    private Port(string path, IoBoard? board, string? unboundReason)
    {
        Path = path;
        Board = board;
        UnboundReason = unboundReason;
    }

    /// <summary>The IO point, or the part path and port name when unbound.</summary>
    public string Path { get; }

    /// <summary>Whether the port is bound to a point.</summary>
    public bool IsBound => Board != null;

    /// <summary>Why the port is unbound.</summary>
    public string? UnboundReason { get; }

    internal IoBoard? Board { get; }
}

/// <summary>Reads and drives ports.</summary>
public static class PortOperations
{
    /// <summary>Drives Advance to <paramref name="extend"/> and, when bound, Retract to its opposite.</summary>
    public static void DriveDualCoil(Port<Do> advance, Port<Do> retract, bool extend)
    {
        Write(advance, extend);
        if (retract.IsBound)
            Write(retract, !extend);
    }

    /// <summary>Waits until the input reads <paramref name="expected"/>; false on timeout or cancellation.</summary>
    public static async Task<bool> WaitAsync(Port<Di> port, bool expected, int timeoutMs, CancellationToken cancellationToken)
    {
        var deadline = Environment.TickCount64 + timeoutMs;
        while (TryRead(port) != expected)
        {
            if (cancellationToken.IsCancellationRequested || Environment.TickCount64 >= deadline)
                return false;
            try
            {
                await Task.Delay(10, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>The input's value, or null when unbound.</summary>
    public static bool? TryRead(Port<Di> port) => port.Board?.Read(port.Path);

    private static void Write(Port<Do> port, bool value)
    {
        if (port.Board is null)
            throw new InvalidOperationException($"输出端口 {port.Path} 未绑定（{port.UnboundReason}）。");
        port.Board.Write(port.Path, value);
    }
}

/// <summary>In-memory IO board of named points; an input can be wired to follow an output.</summary>
public sealed class IoBoard
{
    private readonly Dictionary<string, bool> _points = new();
    private readonly Dictionary<string, (string Output, bool Inverted)> _wires = new();

    /// <summary>Makes input <paramref name="input"/> follow output <paramref name="output"/> (or its opposite).</summary>
    public void Wire(string input, string output, bool inverted = false)
    {
        lock (_points) _wires[input] = (output, inverted);
    }

    /// <summary>Sets a point.</summary>
    public void Write(string point, bool value)
    {
        lock (_points) _points[point] = value;
    }

    /// <summary>Reads a point, following its wire.</summary>
    public bool Read(string point)
    {
        lock (_points)
            return _wires.TryGetValue(point, out var wire)
                ? _points.GetValueOrDefault(wire.Output) != wire.Inverted
                : _points.GetValueOrDefault(point);
    }
}

/// <summary>Reads typed part parameters.</summary>
public static class PartParams
{
    /// <summary>The integer parameter, or <paramref name="fallback"/> when missing or not an integer.</summary>
    public static int GetInt(IReadOnlyDictionary<string, string> parameters, string key, int fallback)
        => parameters.TryGetValue(key, out var text) &&
           int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var value)
            ? value
            : fallback;
}

/// <summary>A part type a plug-in offers.</summary>
public sealed record PartTypeDescriptor(string Key, Type Type, string DisplayName);

/// <summary>Offers part types to the part tree.</summary>
public interface IPartTypeProvider
{
    /// <summary>The part types.</summary>
    IReadOnlyList<PartTypeDescriptor> PartTypes { get; }
}

/// <summary>A part as the host's device file declares it.</summary>
public sealed class PartDeclaration
{
    /// <summary>Full path in the tree.</summary>
    public string Path { get; set; } = string.Empty;

    /// <summary>Part type key.</summary>
    public string Type { get; set; } = string.Empty;

    /// <summary>Name shown to the operator.</summary>
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>Parameters.</summary>
    public Dictionary<string, string> Params { get; set; } = new();

    /// <summary>Port name -> channel key or IO point.</summary>
    public Dictionary<string, string> Ports { get; set; } = new();
}

/// <summary>The parts of the running equipment.</summary>
public sealed class PartTree
{
    private readonly IReadOnlyList<IPart> _parts;

    /// <summary>Creates a tree over the parts.</summary>
    public PartTree(IReadOnlyList<IPart> parts) => _parts = parts;

    /// <summary>The part at this path, or null.</summary>
    public IPart? Find(string path) => _parts.FirstOrDefault(part => part.Path == path);

    /// <summary>The parts of a type.</summary>
    public IEnumerable<T> PartsOfType<T>() => _parts.OfType<T>();
}

/// <summary>Gives the current part tree.</summary>
public interface IDevicePartTree
{
    /// <summary>The current tree.</summary>
    PartTree Tree { get; }
}

/// <summary>
/// The host's part tree: built from declarations through the registered part type providers;
/// each build publishes <see cref="EqpRuntimeChangedEvent"/>.
/// </summary>
public sealed class DevicePartTree(
    IEnumerable<IPartTypeProvider> providers,
    IoBoard io,
    ICommService? communication = null,
    ISDMEventBus? eventBus = null) : IDevicePartTree
{
    /// <inheritdoc />
    public PartTree Tree { get; private set; } = new([]);

    /// <summary>Builds a new tree from the declarations.</summary>
    public void Build(IEnumerable<PartDeclaration> declarations)
    {
        var types = providers.SelectMany(provider => provider.PartTypes).ToDictionary(type => type.Key);
        var parts = new List<IPart>();
        foreach (var declaration in declarations)
        {
            if (!types.TryGetValue(declaration.Type, out var type))
                throw new InvalidOperationException($"未知部件类型 '{declaration.Type}': {declaration.Path}");
            var part = (PartBase)Activator.CreateInstance(type.Type)!;
            part.Initialize(declaration, communication, io);
            parts.Add(part);
        }
        Tree = new PartTree(parts);
        eventBus?.Publish(new EqpRuntimeChangedEvent());
    }
}
