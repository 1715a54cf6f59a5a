using BRAVANIA.Variable.Models;

namespace BRAVANIA.Variable.Abstractions;

/// <summary>
/// 变量类型目录契约：类型描述符、分类，以及与 <see cref="VarType"/> 的映射。
/// </summary>
public interface IVariableTypeRegistry
{
    /// <summary>注册或替换一个分类。</summary>
    void RegisterCategory(VariableTypeCategoryInfo category);

    /// <summary>注册或替换一个类型描述符。</summary>
    void Register(VariableTypeDescriptor descriptor);

    /// <summary>按排序返回全部分类（含类型引用但未注册的分类）。</summary>
    IReadOnlyList<VariableTypeCategoryInfo> GetCategories();

    /// <summary>返回某分类下的类型列表项。</summary>
    IReadOnlyList<VariableTypeListItem> GetTypeItemsByCategory(string categoryId);

    /// <summary>返回类型所属分类，未知类型为 "Other"。</summary>
    string ResolveCategoryId(string typeId);

    /// <summary>将分类与类型选择规范为一对有效值。</summary>
    (string CategoryId, string TypeId) NormalizeSelection(string? categoryId, string typeId);

    /// <summary>按排序返回全部描述符。</summary>
    IReadOnlyList<VariableTypeDescriptor> GetAll();

    /// <summary>按排序返回全部类型标识。</summary>
    IReadOnlyList<string> GetTypeIds();

    /// <summary>返回已注册的值类型。</summary>
    IReadOnlyList<VarType> GetRegisteredVarTypes();

    /// <summary>按类型标识查找描述符。</summary>
    bool TryGet(string typeId, out VariableTypeDescriptor? descriptor);

    /// <summary>类型标识转值类型，未知为 String。</summary>
    VarType ToVarType(string typeId);

    /// <summary>值类型转类型标识。</summary>
    string FromVarType(VarType varType);
}
