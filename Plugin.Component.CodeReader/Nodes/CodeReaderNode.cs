/*
 * Flow node that reads one barcode from a scanner part in the device part tree. Setting the path
 * resolves the part at once and keeps either the scanner or a binding error message. Execution
 * checks that error first and fails without touching hardware. Otherwise it calls the scanner with
 * the configured timeout and passes the code on through the Out port, or returns the scanner's
 * failure code, message and exception.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Component.CodeReader.Abstractions;
using Plugin.Component.CodeReader.Parts;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Equipment.Parts;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Abstractions.Metadata;
using BRAVANIA.Flow.Models;
using BRAVANIA.Plugin.SDK.Registration;

namespace Plugin.Component.CodeReader.Nodes;

/// <summary>
/// 读码节点：经设备树 Parts 声明引用扫码枪部件并调用其 ReadAsync 读取条码。
/// </summary>
[Transient]
[FlowNode(TypeId, FlowNodeGroup.EquipmentMotion, DisplayName, Icon = Icon, IconAsset = IconAsset)]
public sealed class CodeReaderNode : FlowNodeBase
{
    internal const string TypeId = "CodeReader";
    internal const string DisplayName = "读码";
    internal const string Icon = "ScanSearch";
    internal const string IconAsset = "ImgTCP.png";
    private const string PartSlot = "读码器";
    private readonly IDevicePartTree _partTree;
    private string _codeReaderPath = string.Empty;
    private TcpTriggerScanner? _reader;
    private string? _bindingError;

    /// <summary>读码器：设备树 Parts 声明中的路径（如 infeedProductScanner）；选用 TcpTriggerScanner 类型的部件。</summary>
    [Param(Label = PartSlot, Group = "目标", Order = 0, Required = true,
        Description = $"设备树 Parts 声明中的{PartSlot}全路径，如 infeedProductScanner")]
    public string CodeReaderPath
    {
        get => _codeReaderPath;
        set
        {
            // Null becomes empty and surrounding spaces are dropped before lookup; the part is
            // resolved only here, so the bound scanner changes only when this property is set
            // again.
            _codeReaderPath = value?.Trim() ?? string.Empty;
            _reader = BindReader(_codeReaderPath);
        }
    }

    /// <summary>等待回码超时（毫秒）。</summary>
    [Param(Label = "超时", Group = "参数", Order = 1)]
    [ParamRange(0, 3_600_000, Step = 100, Unit = "ms")]
    public int TimeoutMs { get; set; } = 5000;

    /// <summary>初始化读码节点。</summary>
    /// <param name="partTree">设备部件树。</param>
    /// <param name="logger">日志服务。</param>
    public CodeReaderNode(IDevicePartTree partTree, ILogService? logger = null) : base(logger)
    {
        _partTree = partTree;
        Name = DisplayName;
        // Binding the empty default path records the "not specified" error, so executing before a
        // path is assigned fails with FLOW_PART_BINDING_FAILED instead of using a null reader.
        _reader = BindReader(_codeReaderPath);
    }

    /// <summary>执行读码。</summary>
    public override async Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default)
    {
        // A non-empty error means _reader is null; that is why ReadAsync can apply the
        // null-forgiving operator to it.
        if (!string.IsNullOrWhiteSpace(_bindingError))
        {
            return FlowNodeResult.Fail("FLOW_PART_BINDING_FAILED", _bindingError, null);
        }

        return await ReadAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// 调用扫码枪读码；成功返回扫码结果到 "Out"，失败返回带码的 FlowNodeResult。
    /// </summary>
    private async Task<FlowNodeResult> ReadAsync(CancellationToken ct)
    {
        // Negative values are clamped to zero, and a zero timeout still reaches the scanner, which
        // rejects it: TimeoutMs 0 becomes TimeSpan.Zero and the node fails with InvalidTimeout.
        var timeout = TimeSpan.FromMilliseconds(Math.Max(0, TimeoutMs));
        var result = await _reader!.ReadAsync(timeout, ct).ConfigureAwait(false);
        if (!result.IsSuccess)
        {
            return FlowNodeResult.Fail(result.Command.Code, result.Command.Message, result.Command.Exception);
        }

        Logger?.Info($"[{DisplayName}] {_reader!.Path} 扫码成功: {result.Code}");
        return Success(result.Code, "Out");
    }

    /// <summary>按路径从设备树绑定读码器部件。</summary>
    private TcpTriggerScanner? BindReader(string path)
    {
        // Cleared first, so a successful rebind after an earlier failure leaves no stale error
        // behind.
        _bindingError = null;
        if (path.Length == 0)
        {
            _bindingError = $"{PartSlot}未指定，命令未下发。";
            return null;
        }
        var found = _partTree.Tree.Find(path);
        if (found is null)
        {
            _bindingError = $"设备上找不到{PartSlot}（{path}），命令未下发。";
            return null;
        }
        if (found is not TcpTriggerScanner scanner)
        {
            _bindingError = $"{PartSlot}路径 {path} 不是{PartSlot}，命令未下发。";
            return null;
        }
        return scanner;
    }
}
