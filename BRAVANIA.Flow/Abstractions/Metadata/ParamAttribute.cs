/*
 * Holds attributes that mark node properties as editable parameters, and the descriptor types that
 * a metadata catalog returns for a node type. ParamAttribute carries the label, group, order,
 * required flag, description and edit kind, and ParamRangeAttribute adds a numeric minimum and
 * maximum with an optional step and unit. A catalog lookup by node type gives a NodeDescriptor,
 * whose ParamDescriptors give each parameter's name, its CLR type and the PropertyInfo that holds
 * it.
 */
using System.Reflection;

namespace BRAVANIA.Flow.Abstractions.Metadata
{
    /// <summary>
    /// 参数编辑方式。
    /// </summary>
    public enum ParamKind
    {
        /// <summary>
        /// Default is value zero, so a ParamAttribute that never sets Kind gets this edit kind.
        /// </summary>
        Default,
        Options,
    }

    /// <summary>
    /// 声明节点参数。
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ParamAttribute : Attribute
    {
        /// <summary>显示标签。</summary>
        public string? Label { get; set; }

        /// <summary>分组。</summary>
        public string? Group { get; set; }

        /// <summary>排序。</summary>
        public int Order { get; set; }

        /// <summary>是否必填。</summary>
        public bool Required { get; set; }

        /// <summary>说明。</summary>
        public string? Description { get; set; }

        /// <summary>编辑方式。</summary>
        public ParamKind Kind { get; set; }

        /// <summary>选项来源。</summary>
        public string? OptionsProvider { get; set; }
    }

    /// <summary>
    /// 数值参数的范围。
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class ParamRangeAttribute : Attribute
    {
        /// <summary>声明范围。</summary>
        public ParamRangeAttribute(double min, double max)
        {
            // Min and Max are stored as given, and nothing checks that Min is below Max. Step
            // stays 0 and Unit stays null unless they are set as named arguments.
            Min = min;
            Max = max;
        }

        /// <summary>最小值。</summary>
        public double Min { get; }

        /// <summary>最大值。</summary>
        public double Max { get; }

        /// <summary>步长。</summary>
        public double Step { get; set; }

        /// <summary>单位。</summary>
        public string? Unit { get; set; }
    }

    /// <summary>
    /// 节点元数据目录。
    /// </summary>
    public interface INodeMetadataCatalog
    {
        /// <summary>按节点类型查找描述。</summary>
        NodeDescriptor? GetByNodeType(string nodeType);
    }

    /// <summary>
    /// 节点描述。
    /// </summary>
    public sealed class NodeDescriptor
    {
        /// <summary>参数描述。</summary>
        public IReadOnlyList<ParamDescriptor> Parameters { get; init; } = [];
    }

    /// <summary>
    /// 参数描述。
    /// </summary>
    public sealed class ParamDescriptor
    {
        /// <summary>参数名称（属性名）。</summary>
        public string Name { get; init; } = string.Empty;

        /// <summary>参数 CLR 类型。</summary>
        public Type ClrType { get; init; } = typeof(object);

        /// <summary>承载参数的属性。</summary>
        public PropertyInfo Property { get; init; } = null!;
    }
}
