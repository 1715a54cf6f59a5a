// Host stand-ins for the equipment runtime's command results, capabilities, events and action
// bindings.
using BRAVANIA.Core.Resources;

namespace BRAVANIA.Equipment.Capabilities
{
    /// <summary>How an equipment command ended.</summary>
    public enum EqpCommandStatus
    {
        Succeeded,
        Faulted,
        Cancelled,
        Timeout,
        Failed,
    }

    /// <summary>The result of an equipment command.</summary>
    public sealed class EqpCommandResult
    {
        /// <summary>Creates a result.</summary>
        public EqpCommandResult(EqpCommandStatus status, string code, string message, ResourceRef? resource, Exception? exception = null)
        {
            Status = status;
            Code = code;
            Message = message;
            Resource = resource;
            Exception = exception;
        }

        /// <summary>How the command ended.</summary>
        public EqpCommandStatus Status { get; }

        /// <summary>Result code.</summary>
        public string Code { get; }

        /// <summary>Message for the operator.</summary>
        public string Message { get; }

        /// <summary>The resource the command ran on.</summary>
        public ResourceRef? Resource { get; }

        /// <summary>The exception behind a failure.</summary>
        public Exception? Exception { get; }

        /// <summary>Whether the command succeeded.</summary>
        public bool IsSuccess => Status == EqpCommandStatus.Succeeded;

        /// <summary>A success.</summary>
        public static EqpCommandResult Succeeded(ResourceRef resource, string code = "Succeeded", string message = "")
            => new(EqpCommandStatus.Succeeded, code, message, resource);

        /// <summary>A fault with its code.</summary>
        public static EqpCommandResult Faulted(ResourceRef resource, string code, string message, Exception? exception = null)
            => new(EqpCommandStatus.Faulted, code, message, resource, exception);

        /// <summary>A cancelled command.</summary>
        public static EqpCommandResult Cancelled(ResourceRef resource, string message)
            => new(EqpCommandStatus.Cancelled, "Cancelled", message, resource);
    }

    /// <summary>A capability of a piece of equipment.</summary>
    public interface IEquipmentCapability
    {
        /// <summary>The equipment reference (its part path).</summary>
        string Reference { get; }
    }

    /// <summary>Position of a cylinder.</summary>
    public enum CylinderState
    {
        Unknown,
        Extended,
        Retracted,
        Moving,
        Fault,
    }

    /// <summary>A cylinder.</summary>
    public interface ICylinder : IEquipmentCapability
    {
        /// <summary>Current position.</summary>
        CylinderState State { get; }
    }
}

namespace BRAVANIA.Equipment.Events
{
    /// <summary>Published when the equipment runtime (its part tree) has been rebuilt.</summary>
    public sealed class EqpRuntimeChangedEvent
    {
    }
}

namespace BRAVANIA.Equipment.Actions
{
    /// <summary>Binds an equipment action to the flow that performs it.</summary>
    public sealed class EquipmentActionBinding
    {
        /// <summary>The bound flow.</summary>
        public Guid FlowId { get; set; }
    }
}

namespace BRAVANIA.Equipment.Operation
{
    using BRAVANIA.Equipment.Capabilities;
    using BRAVANIA.Equipment.Parts;

    /// <summary>The handle of the operation a command runs under.</summary>
    public sealed class OperationHandle
    {
    }

    /// <summary>Runs part commands.</summary>
    public static class PartOperations
    {
        /// <summary>
        /// Runs <paramref name="body"/> with the part's resource; a cancellation gives Cancelled and
        /// any other exception a fault with <paramref name="failureCode"/>.
        /// </summary>
        public static async ValueTask<EqpCommandResult> ExecuteAsync(
            IPart part,
            string action,
            string failureCode,
            OperationHandle handle,
            CancellationToken cancellationToken,
            Func<ResourceRef, CancellationToken, ValueTask<EqpCommandResult>> body)
        {
            ResourceRef resource = part.Path;
            try
            {
                return await body(resource, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return EqpCommandResult.Cancelled(resource, $"{action}已取消");
            }
            catch (Exception ex)
            {
                return EqpCommandResult.Faulted(resource, failureCode, $"{part.Path} {action}失败：{ex.Message}", ex);
            }
        }
    }
}
