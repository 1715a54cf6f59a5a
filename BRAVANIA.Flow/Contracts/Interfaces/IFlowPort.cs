namespace BRAVANIA.Flow.Contracts.Interfaces
{
    /// <summary>
    /// 节点端口。
    /// </summary>
    public interface IFlowPort
    {
        /// <summary>端口名称。</summary>
        string Name { get; }

        /// <summary>数据类型。</summary>
        Type DataType { get; }

        /// <summary>是否必须连接。</summary>
        bool IsRequired { get; }

        /// <summary>当前值。</summary>
        object? Value { get; set; }
    }
}
