/*
 * Defines the saved shape of a flow. A FlowDef keeps its nodes as FlowNodeData and its wiring as
 * FlowConnection entries, which link nodes by Guid and port name; renaming a node therefore leaves
 * its connections intact. Each FlowNodeData keeps a free-form dictionary keyed by parameter name,
 * so a value can be a plain object or a ParamValue. IsEnabled is the only field that starts as
 * true. Running a node yields a FlowNodeResult; Fail sets the code, message and exception, and
 * leaves Output and NextPortName null.
 */
namespace BRAVANIA.Flow.Models
{
    /// <summary>
    /// 流程类别。
    /// </summary>
    public enum FlowCategory
    {
        /// <summary>
        /// Main is value zero, so a new FlowDef whose Category is never set counts as a main flow.
        /// </summary>
        Main,
        JogStart,
    }

    /// <summary>
    /// 一个流程：节点与连线。
    /// </summary>
    public sealed class FlowDef
    {
        /// <summary>流程标识。</summary>
        public Guid Id { get; set; }

        /// <summary>流程名称。</summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>类别。</summary>
        public FlowCategory Category { get; set; }

        /// <summary>说明。</summary>
        public string Description { get; set; } = string.Empty;

        /// <summary>节点。</summary>
        public List<FlowNodeData> Nodes { get; set; } = new();

        /// <summary>连线。</summary>
        public List<FlowConnection> Connections { get; set; } = new();
    }

    /// <summary>
    /// 保存的节点：类型、位置与参数。
    /// </summary>
    public sealed class FlowNodeData
    {
        /// <summary>节点标识。</summary>
        public Guid Id { get; set; }

        /// <summary>节点类型标识。</summary>
        public string NodeType { get; set; } = string.Empty;

        /// <summary>节点名称。</summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>横坐标。</summary>
        public double X { get; set; }

        /// <summary>纵坐标。</summary>
        public double Y { get; set; }

        /// <summary>嵌套深度。</summary>
        public int Depth { get; set; }

        /// <summary>是否启用。</summary>
        public bool IsEnabled { get; set; } = true;

        /// <summary>参数名到值。</summary>
        public IDictionary<string, object?> Parameters { get; set; } = new Dictionary<string, object?>();
    }

    /// <summary>
    /// 连线：源节点输出端口到目标节点输入端口。
    /// </summary>
    public sealed class FlowConnection
    {
        /// <summary>源节点。</summary>
        public Guid SourceNodeId { get; set; }

        /// <summary>源端口。</summary>
        public string SourcePort { get; set; } = string.Empty;

        /// <summary>目标节点。</summary>
        public Guid TargetNodeId { get; set; }

        /// <summary>目标端口。</summary>
        public string TargetPort { get; set; } = string.Empty;
    }

    /// <summary>
    /// 节点执行结果。
    /// </summary>
    public sealed class FlowNodeResult
    {
        /// <summary>是否成功。</summary>
        public bool Success { get; set; }

        /// <summary>输出值。</summary>
        public object? Output { get; set; }

        /// <summary>下一个端口。</summary>
        public string? NextPortName { get; set; }

        /// <summary>错误码。</summary>
        public string? ErrorCode { get; set; }

        /// <summary>错误信息。</summary>
        public string? ErrorMessage { get; set; }

        /// <summary>失败的异常。</summary>
        public Exception? Exception { get; set; }

        /// <summary>带错误码的失败结果。</summary>
        public static FlowNodeResult Fail(string code, string message, Exception? exception)
            => new() { Success = false, ErrorCode = code, ErrorMessage = message, Exception = exception };
    }

    /// <summary>
    /// 节点校验结果。
    /// </summary>
    public sealed class FlowValidationResult
    {
        /// <summary>是否有效。</summary>
        public bool IsValid { get; set; }
    }
}
