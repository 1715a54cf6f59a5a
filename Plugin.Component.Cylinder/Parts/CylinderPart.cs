/*
 * Drives a pneumatic cylinder through one or two digital outputs and confirms its position from
 * two digital reed inputs. ExtendAsync and RetractAsync, and the flow-action entry points that
 * call them, all go through CommandAsync. CommandAsync drives the outputs, records the commanded
 * direction, then waits on the matching sensor for up to a configurable time. State is recomputed
 * from the sensors on every read, and the last command is used only when neither sensor can be
 * read. The feedback fault flag holds the result of the most recent completed wait.
 */
using BRAVANIA.Core.Resources;
using BRAVANIA.Equipment.Capabilities;
using BRAVANIA.Equipment.Operation;
using BRAVANIA.Equipment.Parts;
using BRAVANIA.Flow.Actions;

namespace Plugin.Component.Cylinder.Parts;

/// <summary>
/// 气缸部件（单控/双控共用，由端口基数区分）。两阶段化：
/// <list type="bullet">
/// <item><b>输出端口（required）</b>：<see cref="Advance"/> = C{n}-{name}-DO01（推向动点，双控与单控共用）；
///   <see cref="Retract"/>（缩回，单控缺失）= DO02（双控）；单控 R 触点由物理双向弹簧天然充当归位动力。</item>
/// <item><b>反馈端口（required）</b>：<see cref="OriginSensor"/> = DI02（缩回到位）；
///   <see cref="ActuatedSensor"/>（伸出到位）= DI01。</item>
/// </list>
/// 状态判定（IsExtended/IsRetracted）：由激活/原点两路到位信号共同判定。
/// 命令完成由反馈确认：输出后等待到位 DI（超时按 FeedbackTimeoutMs 判 Faulted/Cancelled，默认 feedbackTimeoutMs=3000ms，可设备树覆盖为 0 关闭）。
/// 端口读/写/总线异常 / 输出端口未绑定 / 反馈端口未绑定 → ExecuteAsync(Action.Outputs) 自动翻译为 Faulted EqpCommandResult。
/// </summary>
public sealed class CylinderPart : PartBase, ICylinder, ICylinderActions
{
    /// <summary>反馈到位等待默认超时（毫秒）。</summary>
    private const int DefaultFeedbackTimeoutMs = 3000;

    /// <summary>
    /// The parameter key read from Params. Negative values fall back to the default, and zero turns
    /// off the feedback wait.
    /// </summary>
    private const string FeedbackTimeoutParam = "feedbackTimeoutMs";

    // ── ports ───────────────────────────────────────────────────────────────

    public Port<Do> Advance { get; private set; } = null!;

    /// <summary>
    /// Marked optional so that single-coil cylinders can leave it unbound.
    /// </summary>
    [OptionalPort]
    public Port<Do> Retract { get; private set; } = null!;

    /// <summary>缩回到位磁簧 DI（DI02）。</summary>
    public Port<Di> OriginSensor { get; private set; } = null!;

    /// <summary>伸出到位磁簧 DI（DI01）。</summary>
    public Port<Di> ActuatedSensor { get; private set; } = null!;

    /// <summary>当前伸出状态（状态判定：激活 与 原点）。</summary>
    public CylinderState State => ComputeState();

    /// <summary>到位反馈未达（超时标记）。</summary>
    public bool FeedbackFault => _feedbackFault;

    /// <summary>
    /// Each access recomputes State from fresh sensor reads, so this and IsRetracted are both false
    /// while the cylinder is Moving, Fault or Unknown.
    /// </summary>
    public bool IsExtended => State == CylinderState.Extended;

    public bool IsRetracted => State == CylinderState.Retracted;

    /// <summary>
    /// The last commanded direction, null until the first command. It is set only after
    /// DriveOutputs returns, so a throwing drive leaves it unchanged. ComputeState uses it only
    /// when neither sensor is readable.
    /// </summary>
    private bool? _commandedExtend;
    /// <summary>
    /// Becomes true only when a wait times out. A successful or disabled wait clears it, and a
    /// cancellation or an unbound sensor leaves it as it was.
    /// </summary>
    private bool _feedbackFault;

    // ── commands ────────────────────────────────────────────────────────────

    public ValueTask<EqpCommandResult> ExtendAsync(OperationHandle context, CancellationToken cancellationToken)
        => CommandAsync(extend: true, context, cancellationToken);

    public ValueTask<EqpCommandResult> RetractAsync(OperationHandle context, CancellationToken cancellationToken)
        => CommandAsync(extend: false, context, cancellationToken);

    private ValueTask<EqpCommandResult> CommandAsync(bool extend, OperationHandle context, CancellationToken cancellationToken)
    {
        // The operation label follows the direction. The lambda receives the resource and token
        // supplied by PartOperations.ExecuteAsync.
        return PartOperations.ExecuteAsync(this, extend ? "伸出" : "缩回", "CylinderOutputFailed", context, cancellationToken,
            (resource, ct) =>
            {
                // The outputs are driven before the wait starts, so an unbound sensor or a timeout
                // still leaves the outputs in their new state.
                DriveOutputs(extend);
                _commandedExtend = extend;
                return WaitForPositionAsync(extend, resource, ct);
            });
    }

    /// <summary>驱动输出端口：Advance 亮=伸出推杆，Retract 亮=缩回推杆（互斥）。</summary>
    private void DriveOutputs(bool extend)
    {
        // 气缸双控（dualCoil）：Advance=推向动点置位 HIGH，Retract=退回（单控气缸 Retract 缺失）。

        PortOperations.DriveDualCoil(Advance, Retract, extend);
    }

    /// <summary>等待到位反馈（超时按 FeedbackTimeoutMs 判 Faulted/Cancelled，默认 3000ms，设备树可覆盖 feedbackTimeoutMs=0 关闭）。</summary>
    private async ValueTask<EqpCommandResult> WaitForPositionAsync(bool extend, ResourceRef resource, CancellationToken cancellationToken)
    {
        // Extending waits on ActuatedSensor and retracting waits on OriginSensor.
        var sensor = extend ? ActuatedSensor : OriginSensor;
        var label = extend ? "动点（伸出到位）" : "原点（缩回到位）";
        if (!sensor.IsBound)
        {
            return EqpCommandResult.Faulted(resource, "CylinderSensorNotBound",
                $"气缸 {Path} {label} DI 未绑定：端口 {sensor.Path}（{sensor.UnboundReason}），无法确认到位。");
        }

        var timeoutMs = FeedbackTimeoutMs;
        // With zero the command succeeds at once without reading the sensor. Negative values never
        // get here, because the getter maps them to the default.
        if (timeoutMs <= 0)
        {
            _feedbackFault = false;
            return EqpCommandResult.Succeeded(resource);
        }

        // Waits for the sensor to read true, giving up after timeoutMs.
        var reached = await PortOperations.WaitAsync(sensor, true, timeoutMs, cancellationToken).ConfigureAwait(false);
        // Checked after the wait so that a cancelled token reports Cancelled instead of a timeout,
        // leaving _feedbackFault untouched.
        if (cancellationToken.IsCancellationRequested)
            return EqpCommandResult.Cancelled(resource, "操作已取消");

        _feedbackFault = !reached;
        return reached
            ? EqpCommandResult.Succeeded(resource)
            : new EqpCommandResult(EqpCommandStatus.Faulted, "FeedbackTimeout", $"气缸 {Path} {label}到位等待超时（{timeoutMs}ms）。", resource);
    }

    /// <summary>状态判定：激活与原点两路到位信号共同判定。</summary>
    private CylinderState ComputeState()
    {
        // 判定算法：两路磁簧信号 active(伸出到位)/原点(缩回到位) 取值：
        //     active && !原点     → Extended
        //     !active && 原点     → Retracted
        //     active && 原点      → Fault（两路冲突，线路异常）
        //     两路皆低             → Moving（行程中）
        //     仅 active 可读       → IsHigh ? Extended : Retracted
        //     仅原点 可读          → IsHigh ? Retracted : Extended
        //     两路皆不可读         → 按最近一次命令推断，无命令则 Unknown
        var active = PortOperations.TryRead(ActuatedSensor);
        var origin = PortOperations.TryRead(OriginSensor);

        // Both sensors readable. For example, actuated true and origin false gives Extended, and
        // both false gives Moving.
        if (active is bool a && origin is bool o)
        {
            if (a && !o) return CylinderState.Extended;
            if (!a && o) return CylinderState.Retracted;
            if (a && o) return CylinderState.Fault;
            return CylinderState.Moving;
        }
        // Only the actuated sensor is readable, so a low signal is taken as Retracted and Moving
        // is never reported.
        if (active is bool ax)
        {
            return ax ? CylinderState.Extended : CylinderState.Retracted;
        }
        // Only the origin sensor is readable, so a low signal is taken as Extended.
        if (origin is bool ox)
        {
            return ox ? CylinderState.Retracted : CylinderState.Extended;
        }

        // Neither sensor is readable, so the last command decides the state.
        return _commandedExtend switch
        {
            true => CylinderState.Extended,
            false => CylinderState.Retracted,
            null => CylinderState.Unknown,
        };
    }

    // ── params ──────────────────────────────────────────────────────────────

    private int FeedbackTimeoutMs
    {
        get
        {
            // Examples: a value of -5 gives 3000, 0 gives 0 (wait disabled), and 1500 gives 1500.
            var value = PartParams.GetInt(Params, FeedbackTimeoutParam, DefaultFeedbackTimeoutMs);
            return value < 0 ? DefaultFeedbackTimeoutMs : value;
        }
    }

    // ── BRAVANIA.Flow.Actions 契约（全部委托，无重复逻辑） ───────────────────────

    ValueTask<EqpCommandResult> ICylinderActions.Extend(ActionCtx ctx, CancellationToken ct)
        => ExtendAsync(ctx.Operation, ct);

    /// <summary>
    /// Both flow actions pass ctx.Operation on as the operation handle for the async command
    /// methods.
    /// </summary>
    ValueTask<EqpCommandResult> ICylinderActions.Retract(ActionCtx ctx, CancellationToken ct)
        => RetractAsync(ctx.Operation, ct);
}
