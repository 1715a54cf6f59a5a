namespace BRAVANIA.Variable.Abstractions;

/// <summary>
/// 变量类型分类。
/// </summary>
public sealed class VariableTypeCategoryInfo
{
    /// <summary>分类标识。</summary>
    public string CategoryId { get; init; } = string.Empty;

    /// <summary>显示名称。</summary>
    public string DisplayName { get; init; } = string.Empty;

    /// <summary>排序值。</summary>
    public int SortOrder { get; init; }
}
