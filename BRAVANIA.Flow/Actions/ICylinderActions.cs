using BRAVANIA.Equipment.Capabilities;
using BRAVANIA.Equipment.Operation;

namespace BRAVANIA.Flow.Actions
{
    /// <summary>
    /// 流程动作上下文。
    /// </summary>
    public sealed record ActionCtx(OperationHandle Operation);

    /// <summary>
    /// 气缸的流程动作。
    /// </summary>
    public interface ICylinderActions
    {
        /// <summary>伸出。</summary>
        ValueTask<EqpCommandResult> Extend(ActionCtx ctx, CancellationToken ct);

        /// <summary>缩回。</summary>
        ValueTask<EqpCommandResult> Retract(ActionCtx ctx, CancellationToken ct);
    }
}
