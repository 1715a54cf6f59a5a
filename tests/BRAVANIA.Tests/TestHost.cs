/*
 * Test infrastructure. TestHost plays the application host: it fills a Prism container with
 * logging, an event bus, an IO board, localization and the device part tree, then runs each
 * module's registration and initialization. RecordingLog keeps log calls as text lines for
 * assertions. FakeScanner is a loopback TCP server that records incoming triggers and sends
 * scripted replies.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Core.Events;
using BRAVANIA.Equipment.Parts;
using BRAVANIA.Plugin.SDK;
using BRAVANIA.Plugin.SDK.Registration;
using BRAVANIA.UI.Foundation.Localization;
using Microsoft.Extensions.DependencyInjection;
using Prism.Ioc;
using Prism.Modularity;

namespace BRAVANIA.Tests;

/// <summary>Does the host's part: registers its services, loads the modules, builds the part tree.</summary>
internal sealed class TestHost
{
    /// <summary>
    /// Created per host and registered as singleton instances, so tests inspect the very objects
    /// the modules receive.
    /// </summary>
    public ContainerExtension Container { get; } = new();
    public IoBoard Io { get; } = new();
    public InMemoryEventBus Bus { get; } = new();
    public RecordingLog Log { get; } = new();

    /// <summary>
    /// Order matters here. Defaults go in first, then hostServices may add to or remove from them
    /// before the collection is copied into the container. Every module registers its types before
    /// any module is initialized.
    /// </summary>
    public static TestHost Load(Action<IServiceCollection>? hostServices, params IModule[] modules)
    {
        var host = new TestHost();
        var services = new ServiceCollection();
        services.AddSingleton<ILogService>(host.Log);
        services.AddSingleton<ISDMEventBus>(host.Bus);
        services.AddSingleton(host.Io);
        services.AddSingleton<ILocalizationService, LocalizationService>();
        services.AddSingleton<DevicePartTree>();
        // IDevicePartTree resolves to the same DevicePartTree singleton, which Build relies on
        // when it casts back.
        services.AddSingletonAlias<IDevicePartTree, DevicePartTree>();
        hostServices?.Invoke(services);
        host.Container.Populate(services);
        foreach (var module in modules) module.RegisterTypes(host.Container);
        foreach (var module in modules) module.OnInitialized(host.Container);
        return host;
    }

    /// <summary>
    /// Builds the tree from the declarations and returns the node found at the first declaration's
    /// path, cast to T. So parts must hold at least one entry.
    /// </summary>
    public T Build<T>(params PartDeclaration[] parts)
    {
        ((DevicePartTree)Container.Resolve<IDevicePartTree>()).Build(parts);
        return (T)Container.Resolve<IDevicePartTree>().Tree.Find(parts[0].Path)!;
    }
}

internal sealed class RecordingLog : ILogService
{
    public List<string> Lines { get; } = new();

    public void Info(string message) => Lines.Add("INFO " + message);

    public void Warn(string message) => Lines.Add("WARN " + message);

    /// <summary>
    /// Only the level and the message are kept; the exception is not recorded.
    /// </summary>
    public void Error(string message, Exception? exception = null) => Lines.Add("ERROR " + message);
}

/// <summary>A scanner on 127.0.0.1: answers the n-th trigger with the n-th reply (null = no answer).</summary>
internal sealed class FakeScanner : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS choose a free port; the constructor reads the real port after Start.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

    public FakeScanner(params string?[] replies)
    {
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        // Serves a single client. For each reply it reads one chunk as a trigger, then sends the
        // reply unless it is null. A read of 0 bytes means the client closed and ends the task.
        // After the replies run out, it keeps reading until the client disconnects.
        _ = Task.Run(async () =>
        {
            using var client = await _listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var buffer = new byte[256];
            foreach (var reply in replies)
            {
                var read = await stream.ReadAsync(buffer);
                if (read == 0) return;
                // Locked because the list is appended from the background task.
                lock (Triggers) Triggers.Add(Encoding.UTF8.GetString(buffer, 0, read));
                if (reply != null) await stream.WriteAsync(Encoding.UTF8.GetBytes(reply));
            }
            while (await stream.ReadAsync(buffer) > 0) { }
        });
    }

    public int Port { get; }

    public List<string> Triggers { get; } = new();

    /// <summary>
    /// Stops accepting connections; the accepted client is disposed when the background task ends.
    /// </summary>
    public void Dispose() => _listener.Stop();
}
