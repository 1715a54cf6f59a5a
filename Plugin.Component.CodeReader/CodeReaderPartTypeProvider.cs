/*
 * Supplies the fixed part-type list this module contributes: one TCP-triggered scanner entry that
 * maps the key TcpTriggerScanner to its class. The array is static, and the list property returns
 * it directly.
 */
using System.Collections.Generic;
using BRAVANIA.Equipment.Parts;
using BRAVANIA.Plugin.SDK.Registration;

namespace Plugin.Component.CodeReader;

/// <summary>
/// 扫码枪模块静态部件类型目录的单例执行体。
/// </summary>
[Singleton<IPartTypeProvider>]
public sealed class CodeReaderPartTypeProvider : IPartTypeProvider
{
    private static readonly PartTypeDescriptor[] Types =
    [
        new("TcpTriggerScanner", typeof(Parts.TcpTriggerScanner), "TCP 触发扫码枪（T1 回车帧）"),
    ];

    /// <summary>
    /// 部件类型描述。
    /// </summary>
    public IReadOnlyList<PartTypeDescriptor> PartTypes => Types;
}
