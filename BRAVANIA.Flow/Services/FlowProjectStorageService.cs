using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Models;
using BRAVANIA.Flow.Serialization;

namespace BRAVANIA.Flow.Services;

/// <summary>
/// 按目录格式读取 Flow 工程。
/// </summary>
public sealed class FlowProjectStorageService : IFlowProjectStorageService
{
    /// <summary>读取工程目录；格式或引用错误时抛出。</summary>
    public FlowProject? LoadProject(string directory) => FlowProjectFolderReader.Load(directory);
}
