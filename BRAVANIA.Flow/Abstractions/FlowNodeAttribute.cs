/*
 * Marks a node class with its type identifier, group and display name, fixed by the constructor,
 * while Icon and IconAsset are optional named arguments. Because Inherited is false, a subclass
 * does not pick up its base class's attribute and must declare its own.
 */
namespace BRAVANIA.Flow.Abstractions
{
    /// <summary>
    /// 声明节点类型、分组与显示名称。
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class FlowNodeAttribute : Attribute
    {
        /// <summary>声明节点。</summary>
        public FlowNodeAttribute(string nodeType, FlowNodeGroup group, string displayName)
        {
            NodeType = nodeType;
            GroupKind = group;
            DisplayName = displayName;
        }

        /// <summary>节点类型标识。</summary>
        public string NodeType { get; }

        /// <summary>节点分组。</summary>
        public FlowNodeGroup GroupKind { get; }

        /// <summary>显示名称。</summary>
        public string DisplayName { get; }

        /// <summary>图标名称。</summary>
        public string? Icon { get; set; }

        /// <summary>图标资源文件。</summary>
        public string? IconAsset { get; set; }
    }
}
