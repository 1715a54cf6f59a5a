/*
 * Tests the cylinder part through a TestHost loaded with CylinderModule and its simulated IO
 * board. Build turns a "Port=Signal" list into a declaration. Tests wire inputs to outputs, such
 * as X1 following Y1, so commands see sensor feedback. Cases cover registration, double and single
 * coils, feedback timeouts, unbound ports, cancellation and how State is derived.
 */
using BRAVANIA.Equipment.Capabilities;
using BRAVANIA.Equipment.Operation;
using BRAVANIA.Equipment.Parts;
using BRAVANIA.Flow.Actions;
using Plugin.Component.Cylinder;
using Plugin.Component.Cylinder.Parts;

namespace BRAVANIA.Tests;

public class CylinderTests
{
    private static readonly ActionCtx Ctx = new(new OperationHandle());
    /// <summary>
    /// xUnit makes a new instance per test, so each test gets a fresh host and IO board.
    /// </summary>
    private readonly TestHost _host = TestHost.Load(null, new CylinderModule());

    private CylinderPart Build(string ports, string? feedbackTimeoutMs = null)
    {
        var declaration = new PartDeclaration { Path = "clamp", Type = "Cylinder", DisplayName = "夹紧气缸" };
        // Empty entries are dropped; an entry without '=' would make the [1] index throw.
        foreach (var pair in ports.Split(',', StringSplitOptions.RemoveEmptyEntries))
            declaration.Ports[pair.Split('=')[0]] = pair.Split('=')[1];
        if (feedbackTimeoutMs != null)
            declaration.Params["feedbackTimeoutMs"] = feedbackTimeoutMs;
        return _host.Build<CylinderPart>(declaration);
    }

    private const string AllPorts = "Advance=Y1,Retract=Y2,ActuatedSensor=X1,OriginSensor=X2";

    [Fact]
    public void Module_RegistersOneProviderAndLogsOnInitialize()
    {
        // Resolving by the concrete type and by the interface must give the same instance.
        Assert.Same(_host.Container.Resolve<CylinderPartTypeProvider>(), _host.Container.Resolve<IPartTypeProvider>());
        Assert.Contains(_host.Log.Lines, line => line.Contains("气缸组件插件初始化完成"));
    }

    [Fact]
    public async Task ExtendThenRetract_WithWiredSensors_Succeeds()
    {
        _host.Io.Wire("X1", "Y1");
        _host.Io.Wire("X2", "Y2");
        var cylinder = Build(AllPorts);
        ICylinderActions actions = cylinder;

        var extended = await actions.Extend(Ctx, default);
        Assert.Equal((EqpCommandStatus.Succeeded, CylinderState.Extended), (extended.Status, cylinder.State));

        var retracted = await actions.Retract(Ctx, default);
        Assert.Equal((EqpCommandStatus.Succeeded, CylinderState.Retracted), (retracted.Status, cylinder.State));
        // Retract succeeded only if Y2 drove X2 high; the advance output must also end low.
        Assert.False(_host.Io.Read("Y1"));
    }

    [Fact]
    public async Task FeedbackTimeout_FaultsUnlessDisabled()
    {
        // Nothing is wired, so feedback never comes: 100 ms faults and latches FeedbackFault,
        // while 0 skips the check and must return well under a second.
        var timed = Build(AllPorts, "100");
        var result = await timed.ExtendAsync(new OperationHandle(), default);
        Assert.Equal("FeedbackTimeout", result.Code);
        Assert.True(timed.FeedbackFault);

        var unchecked0 = Build(AllPorts, "0");
        var started = Environment.TickCount64;
        Assert.True((await unchecked0.ExtendAsync(new OperationHandle(), default)).IsSuccess);
        Assert.True(Environment.TickCount64 - started < 1000);
    }

    [Fact]
    public async Task SingleCoil_RetractsByDrivingAdvanceLow()
    {
        _host.Io.Wire("X1", "Y1");
        // Inverted wiring makes X2 high while Y1 is low, so the origin sensor can report even
        // though there is no Retract output.
        _host.Io.Wire("X2", "Y1", inverted: true);
        var cylinder = Build("Advance=Y1,ActuatedSensor=X1,OriginSensor=X2");

        Assert.True((await cylinder.ExtendAsync(new OperationHandle(), default)).IsSuccess);
        Assert.True(_host.Io.Read("Y1"));
        Assert.True((await cylinder.RetractAsync(new OperationHandle(), default)).IsSuccess);
        Assert.False(_host.Io.Read("Y1"));
    }

    [Fact]
    public async Task UnboundPorts_FaultWithTheirCodes()
    {
        // A missing sensor and a missing advance output fault with different codes.
        var noSensor = Build("Advance=Y1,Retract=Y2,OriginSensor=X2");
        Assert.Equal("CylinderSensorNotBound", (await noSensor.ExtendAsync(new OperationHandle(), default)).Code);

        var noOutput = Build("Retract=Y2,ActuatedSensor=X1,OriginSensor=X2");
        var result = await noOutput.ExtendAsync(new OperationHandle(), default);
        Assert.Equal((EqpCommandStatus.Faulted, "CylinderOutputFailed"), (result.Status, result.Code));
    }

    [Fact]
    public async Task Cancellation_GivesCancelled()
    {
        var cylinder = Build(AllPorts);
        // Nothing is wired, so the test expects the 50 ms token rather than a feedback timeout to
        // end the extend.
        using var cts = new CancellationTokenSource(50);

        var result = await cylinder.ExtendAsync(new OperationHandle(), cts.Token);

        Assert.Equal(EqpCommandStatus.Cancelled, result.Status);
    }

    [Fact]
    public async Task State_FollowsSensorsThenLastCommand()
    {
        var both = Build(AllPorts);
        _host.Io.Write("X1", true);
        _host.Io.Write("X2", true);
        // Both sensors high reads as Fault, and both low as Moving.
        Assert.Equal(CylinderState.Fault, both.State);
        _host.Io.Write("X1", false);
        _host.Io.Write("X2", false);
        Assert.Equal(CylinderState.Moving, both.State);

        // X1 was left low above, so the actuated-only part starts Retracted; the origin-only part,
        // with X2 low, reads Extended.
        var actuatedOnly = Build("Advance=Y1,ActuatedSensor=X1");
        Assert.Equal(CylinderState.Retracted, actuatedOnly.State);
        _host.Io.Write("X1", true);
        Assert.Equal(CylinderState.Extended, actuatedOnly.State);

        var originOnly = Build("Advance=Y1,OriginSensor=X2");
        Assert.Equal(CylinderState.Extended, originOnly.State);

        // With no sensors State is Unknown until a command, then follows that command; timeout 0
        // lets the extend finish without feedback.
        var blind = Build("Advance=Y1,Retract=Y2", "0");
        Assert.Equal(CylinderState.Unknown, blind.State);
        await blind.ExtendAsync(new OperationHandle(), default);
        Assert.Equal(CylinderState.Extended, blind.State);
    }
}
