using BRAVANIA.Variable.Models;

namespace BRAVANIA.Variable.Abstractions;

/// <summary>
/// 类型选择列表中的一项。
/// </summary>
public sealed class VariableTypeListItem
{
    /// <summary>类型标识。</summary>
    public string TypeId { get; init; } = string.Empty;

    /// <summary>显示名称。</summary>
    public string DisplayName { get; init; } = string.Empty;

    /// <summary>对应的值类型。</summary>
    public VarType? VarType { get; init; }
}
