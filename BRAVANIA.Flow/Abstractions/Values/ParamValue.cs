/*
 * Models a node parameter value as one of several kinds, and each kind resolves itself against a
 * run context into a requested VarType. A literal converts its stored value. A node-output
 * reference reads another node's port through GetNodeOutput. A resource reference reads a variable
 * when ResourceId is "FlowVariable" and otherwise yields its path text. An expression yields its
 * text without evaluating it. A null from any source stays null and is never passed to
 * VariableValueConverter.
 */
using BRAVANIA.Variable.Models;

namespace BRAVANIA.Flow.Abstractions.Values
{
    /// <summary>
    /// 节点参数值：字面量、节点输出引用、资源引用或表达式。
    /// </summary>
    public abstract class ParamValue
    {
        /// <summary>未设置的值。</summary>
        public static ParamValue None { get; } = new NoneValue();

        /// <summary>是否未设置。</summary>
        public virtual bool IsEmpty => false;

        /// <summary>在运行上下文中求值并转换为 <paramref name="type"/>；无值时返回 null。</summary>
        public abstract object? Resolve(IFlowContext context, VarType type);

        /// <summary>非空值转换为目标类型。</summary>
        protected static object? Convert(VarType type, object? value)
            => value == null ? null : VariableValueConverter.ConvertValue(type, value);

        /// <summary>
        /// NoneValue is private and nested, and the only instance created is the static None. A
        /// ResourceValue whose Path is blank also reports IsEmpty, so emptiness is better tested
        /// through IsEmpty than by comparing with None.
        /// </summary>
        private sealed class NoneValue : ParamValue
        {
            public override bool IsEmpty => true;

            /// <summary>
            /// Ignores both the context and the requested type and returns null directly, so
            /// resolving an unset parameter never reaches the converter.
            /// </summary>
            public override object? Resolve(IFlowContext context, VarType type) => null;
        }
    }

    /// <summary>
    /// 字面量。
    /// </summary>
    public sealed class LiteralValue : ParamValue
    {
        /// <summary>值类型。</summary>
        public VarType Type { get; set; }

        /// <summary>值。</summary>
        public object? Value { get; set; }

        /// <inheritdoc />
        public override object? Resolve(IFlowContext context, VarType type) => Convert(type, Value);
    }

    /// <summary>
    /// 引用另一节点某输出端口的值。
    /// </summary>
    public sealed class NodeOutRef : ParamValue
    {
        /// <summary>节点标识。</summary>
        public Guid NodeId { get; set; }

        /// <summary>输出端口名称。</summary>
        public string PortName { get; set; } = "Out";

        /// <inheritdoc />
        public override object? Resolve(IFlowContext context, VarType type)
            => Convert(type, context.GetNodeOutput(NodeId, PortName));
    }

    /// <summary>
    /// 资源引用；资源标识为 "FlowVariable" 时 <see cref="Path"/> 是变量名。
    /// </summary>
    public sealed class ResourceValue : ParamValue
    {
        /// <summary>资源标识。</summary>
        public string ResourceId { get; set; } = string.Empty;

        /// <summary>资源路径。</summary>
        public string Path { get; set; } = string.Empty;

        /// <inheritdoc />
        public override bool IsEmpty => string.IsNullOrWhiteSpace(Path);

        /// <summary>变量引用解析为变量的值，其它资源解析为其路径。</summary>
        public override object? Resolve(IFlowContext context, VarType type)
            => Convert(type, ResourceId == "FlowVariable" ? context.GetVariable(Path) : Path);
    }

    /// <summary>
    /// 表达式文本。
    /// </summary>
    public sealed class ExpressionValue : ParamValue
    {
        /// <summary>表达式。</summary>
        public string Text { get; set; } = string.Empty;

        /// <summary>求值为表达式文本本身。</summary>
        public override object? Resolve(IFlowContext context, VarType type) => Convert(type, Text);
    }
}
