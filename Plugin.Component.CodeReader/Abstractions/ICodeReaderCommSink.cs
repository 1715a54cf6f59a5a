using BRAVANIA.Core.Abstractions;
using BRAVANIA.Equipment.Parts;

namespace Plugin.Component.CodeReader.Abstractions;

/// <summary>
/// 读码器部件"通讯输入端"的最小能力。
///
/// <para>
/// 部件树里的读码器设备部件实现这个接口，binder 在启动与装备重载时通过
/// <see cref="AttachComm"/> 把 sink 切到当前注入的 <see cref="ICommService"/> 上 ——
/// 即 <b>源头注入、部件被动接受</b>。
/// </para>
/// </summary>
internal interface ICodeReaderCommSink
{
    /// <summary>
    /// 绑定（或解绑）部件们使用的 <see cref="ICommService"/>；
    /// attach(null) 表示进入解绑态，部件必须在解绑态下把忙碌状态摘掉、
    /// 不再向硬件发送查询帧。相等引用的 attach 调用应忽略（ReferenceEquals 短路）。
    /// </summary>
    void AttachComm(ICommService? comm);
}
