/*
 * Tests the code-reader plug-in end to end over loopback TCP. Most tests load a TestHost whose
 * TcpCommService maps the channel "scan" to a FakeScanner port. They build a TcpTriggerScanner at
 * "infeedScanner" on that channel, then run a resolved CodeReaderNode and check its output or
 * error code. The last test builds a DevicePartTree outside the host to check how
 * CodeReaderCommBinder attaches and detaches the host's comm service.
 */
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Equipment.Parts;
using BRAVANIA.Flow.Models;
using BRAVANIA.Plugin.SDK.Flow;
using Microsoft.Extensions.DependencyInjection;
using Plugin.Component.CodeReader;
using Plugin.Component.CodeReader.Nodes;
using Plugin.Component.CodeReader.Parts;
using Plugin.Component.CodeReader.Services;
using Plugin.Component.Cylinder;

namespace BRAVANIA.Tests;

public class CodeReaderTests
{
    /// <summary>
    /// Port 0 serves the test whose node fails on its path before any read; CylinderModule is
    /// loaded so a "Cylinder" part can be declared.
    /// </summary>
    private static TestHost LoadHost(int port = 0) => TestHost.Load(
        services => services.AddSingleton<ICommService>(
            new TcpCommService(new Dictionary<string, string> { ["scan"] = $"127.0.0.1:{port}" })),
        new CodeReaderModule(), new CylinderModule());

    /// <summary>
    /// The "Channel" port names comm channel "scan", the key LoadHost maps to the scanner; a
    /// repeated parameter key would make ToDictionary throw.
    /// </summary>
    private static PartDeclaration Scanner(params (string Key, string Value)[] parameters) => new()
    {
        Path = "infeedScanner",
        Type = "TcpTriggerScanner",
        DisplayName = "进料扫码枪",
        Ports = { ["Channel"] = "scan" },
        Params = parameters.ToDictionary(p => p.Key, p => p.Value),
    };

    private static Task<FlowNodeResult> RunNode(TestHost host, string path, int timeoutMs = 2000)
    {
        var node = host.Container.Resolve<CodeReaderNode>();
        node.CodeReaderPath = path;
        node.TimeoutMs = timeoutMs;
        return node.ExecuteAsync(new FlowContext());
    }

    [Fact]
    public async Task Node_ReadsTheCodeOfEachTrigger()
    {
        using var scanner = new FakeScanner("ABC123\r\n", "XYZ789\r\n");
        var host = LoadHost(scanner.Port);
        Assert.Contains(host.Container.Resolve<CodeReaderPartTypeProvider>(), host.Container.Resolve<IEnumerable<IPartTypeProvider>>());
        host.Build<TcpTriggerScanner>(Scanner());

        // Two runs on one part take the two replies in order, each after one "T1" trigger line.
        var first = await RunNode(host, "infeedScanner");
        var second = await RunNode(host, "infeedScanner");

        Assert.True(first.Success, first.ErrorMessage);
        Assert.Equal(("ABC123", "Out"), (first.Output, first.NextPortName));
        Assert.Equal("XYZ789", second.Output);
        Assert.Equal(["T1\r\n", "T1\r\n"], scanner.Triggers);
    }

    /// <summary>
    /// A blank line, a rejected reply, silence past 200 ms and a zero timeout give four different
    /// codes; the zero-timeout case fails even though a valid reply is queued.
    /// </summary>
    [Theory]
    [InlineData("\r\n", 2000, "CodeReadEmpty")]
    [InlineData("read error\r\n", 2000, "CodeReadInvalid")]
    [InlineData(null, 200, "CodeReadTimeout")]
    [InlineData("ABC\r\n", 0, "InvalidTimeout")]
    public async Task Scanner_ReportsBadReplies(string? reply, int timeoutMs, string code)
    {
        using var scanner = new FakeScanner(reply);
        var host = LoadHost(scanner.Port);
        host.Build<TcpTriggerScanner>(Scanner());

        var result = await RunNode(host, "infeedScanner", timeoutMs);

        Assert.False(result.Success);
        Assert.Equal(code, result.ErrorCode);
    }

    /// <summary>
    /// With autoConnect false the channel stays closed, so the read fails before any trigger is
    /// sent.
    /// </summary>
    [Fact]
    public async Task Scanner_WithoutAutoConnect_FailsOnClosedChannel()
    {
        using var scanner = new FakeScanner("ABC123\r\n");
        var host = LoadHost(scanner.Port);
        host.Build<TcpTriggerScanner>(Scanner(("autoConnect", "false")));

        var result = await RunNode(host, "infeedScanner");

        Assert.Equal("CodeReadFailed", result.ErrorCode);
        Assert.Empty(scanner.Triggers);
    }

    [Fact]
    public async Task Node_RejectsEmptyUnknownAndNonScannerPaths()
    {
        var host = LoadHost();
        host.Build<TcpTriggerScanner>(Scanner(), new PartDeclaration { Path = "clamp", Type = "Cylinder" });

        // An empty path, an undeclared path and a cylinder's path all give the same binding error.
        foreach (var path in new[] { "", "missing", "clamp" })
        {
            var result = await RunNode(host, path);
            Assert.Equal("FLOW_PART_BINDING_FAILED", result.ErrorCode);
        }
    }

    [Fact]
    public void Binder_AttachesOnStartAndReload_DetachesOnStop()
    {
        // Two separate comm services let the asserts tell the tree's own service from the host's
        // one that the binder injects.
        var treeComm = new TcpCommService(new Dictionary<string, string>());
        var hostComm = new TcpCommService(new Dictionary<string, string>());
        var io = new IoBoard();
        var bus = new BRAVANIA.Core.Events.InMemoryEventBus();
        var tree = new DevicePartTree([new CodeReaderPartTypeProvider()], io, treeComm, bus);
        tree.Build([Scanner()]);
        var host = TestHost.Load(services =>
        {
            services.AddSingleton<ICommService>(hostComm);
            services.AddSingleton<IDevicePartTree>(tree);
            services.AddSingleton<BRAVANIA.Core.Events.ISDMEventBus>(bus);
        }, new CodeReaderModule());
        var started = (TcpTriggerScanner)tree.Tree.Find("infeedScanner")!;
        Assert.Same(hostComm, started.Communication);

        // Rebuilding after start checks that the binder also binds the part the reload leaves in
        // the tree, channel included.
        tree.Build([Scanner()]);
        var reloaded = (TcpTriggerScanner)tree.Tree.Find("infeedScanner")!;
        Assert.Same(hostComm, reloaded.Communication);
        Assert.Same(hostComm.GetChannel("scan"), reloaded.Channel);

        // Stop must clear both the service and the channel.
        host.Container.Resolve<CodeReaderCommBinder>().Stop();
        Assert.Null(reloaded.Communication);
        Assert.Null(reloaded.Channel);
    }
}
