using BRAVANIA.Variable.Models;

namespace BRAVANIA.Variable.Abstractions;

/// <summary>
/// 变量类型描述符。
/// </summary>
public sealed record VariableTypeDescriptor
{
    /// <summary>类型标识（不区分大小写）。</summary>
    public string TypeId { get; init; } = string.Empty;

    /// <summary>对应的值类型；纯插件类型可为空。</summary>
    public VarType? VarType { get; init; }

    /// <summary>显示名称。</summary>
    public string DisplayName { get; init; } = string.Empty;

    /// <summary>所属分类标识。</summary>
    public string? Category { get; init; }

    /// <summary>排序值，越小越靠前。</summary>
    public int SortOrder { get; init; }

    /// <summary>注册该类型的插件标识。</summary>
    public string OwnerPluginId { get; init; } = string.Empty;

    /// <summary>显示名称，为空时回退到类型标识。</summary>
    public string ResolveDisplayName()
        => string.IsNullOrWhiteSpace(DisplayName) ? TypeId : DisplayName;
}
