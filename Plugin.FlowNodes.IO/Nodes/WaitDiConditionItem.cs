using BRAVANIA.Flow.Abstractions.Metadata;

namespace Plugin.FlowNodes.IO.Nodes;

/// <summary>
/// 等待 DI 节点的单个条件项
/// 每个条件绑定一个 DI 点位与期望的逻辑域值
/// </summary>
public sealed class WaitDiConditionItem
{
    /// <summary>
    /// DI 稳定 Key（选项来源 "Io"）。
    /// </summary>
    [Param(Label = "DI 点位", Kind = ParamKind.Options, OptionsProvider = "Io", Order = 0, Required = true, Description = "绑定 DI 稳定 Key，界面显示点位名称")]
    public string Key { get; set; } = string.Empty;

    /// <summary>
    /// 逻辑域期望值（已考虑极性换算）
    /// True=有信号/有效；False=无信号/无效
    /// </summary>
    [Param(Label = "期望值", Order = 1, Description = "逻辑域期望值：已触发=有信号/有效（已含极性换算），未触发=无信号/无效")]
    public bool ExpectedValue { get; set; } = true;
}
