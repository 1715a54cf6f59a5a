using BRAVANIA.Flow.Contracts.Interfaces;
using BRAVANIA.Flow.Models;

namespace BRAVANIA.Flow.Abstractions
{
    /// <summary>
    /// Flow 节点运行时契约。
    /// </summary>
    public interface IFlowNode
    {
        /// <summary>实例标识。</summary>
        Guid Id { get; }

        /// <summary>节点名称。</summary>
        string Name { get; set; }

        /// <summary>是否启用。</summary>
        bool IsEnabled { get; set; }

        /// <summary>节点类型标识。</summary>
        string NodeType { get; }

        /// <summary>节点分组名称。</summary>
        string Group { get; }

        /// <summary>输入端口。</summary>
        IReadOnlyList<IFlowPort> InputPorts { get; }

        /// <summary>输出端口。</summary>
        IReadOnlyList<IFlowPort> OutputPorts { get; }

        /// <summary>校验节点配置。</summary>
        FlowValidationResult Validate();

        /// <summary>执行节点。</summary>
        Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default);
    }

    /// <summary>
    /// 运行上下文：解析节点输出引用与变量引用。
    /// </summary>
    public interface IFlowContext
    {
        /// <summary>节点某输出端口的当前值，未产生时为 null。</summary>
        object? GetNodeOutput(Guid nodeId, string portName);

        /// <summary>变量的当前值，不存在时为 null。</summary>
        object? GetVariable(string name);
    }

    /// <summary>
    /// 机型提供的新建 Flow 工程模板。
    /// </summary>
    public interface IFlowProjectTemplateProvider
    {
        /// <summary>机型标识。</summary>
        string MachineId { get; }

        /// <summary>新建工程。</summary>
        FlowProject CreateFlowProject();
    }

    /// <summary>
    /// Flow 工程存储。
    /// </summary>
    public interface IFlowProjectStorageService
    {
        /// <summary>从工程目录读取工程。</summary>
        FlowProject? LoadProject(string directory);
    }
}
