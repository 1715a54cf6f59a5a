using BRAVANIA.Equipment.Capabilities;

namespace Plugin.Component.CodeReader.Abstractions;

/// <summary>
/// 读码结果：承载扫码枪命令结果与回码。
/// </summary>
public sealed record CodeReadResult(EqpCommandResult Command, string Code)
{
    /// <summary>读码是否成功。</summary>
    public bool IsSuccess => Command.IsSuccess && Code.Length > 0;
}
