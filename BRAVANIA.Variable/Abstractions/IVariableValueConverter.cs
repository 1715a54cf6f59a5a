using BRAVANIA.Variable.Models;

namespace BRAVANIA.Variable.Abstractions;

/// <summary>
/// 变量值转换契约：基础类型强转，视觉类型按注册的 CLR 类型反序列化。
/// </summary>
public interface IVariableValueConverter
{
    /// <summary>注册视觉类型对应的 CLR 类型。</summary>
    void RegisterComplexType(VarType type, Type clrType);

    /// <summary>获取指定类型的默认值。</summary>
    object? GetDefaultValue(VarType type);

    /// <summary>将任意值转换为目标类型。</summary>
    object? ConvertValue(VarType type, object? value);

    /// <summary>判断是否为视觉类型。</summary>
    bool IsVisionType(VarType type);
}
