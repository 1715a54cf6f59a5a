using System;
using System.Threading;
using System.Threading.Tasks;
using BRAVANIA.Equipment.Operation;
using BRAVANIA.Equipment.Parts;

namespace Plugin.Component.CodeReader.Abstractions;

/// <summary>
/// 读码器设备部件的公开能力契约 —— 面向 Flow 动作编排。
///
/// <para>继承自 <see cref="IPart"/>，读码器作为设备部件挂在部件树上。
/// executor 把 <see cref="OperationHandle"/> 作为方法第一参数传入。
/// </para>
/// </summary>
public interface ICodeReader : IPart
{
    /// <summary>
    /// 在给定超时内执行一次读码。
    /// </summary>
    ValueTask<CodeReadResult> ReadAsync(
        OperationHandle handle,
        TimeSpan timeout,
        CancellationToken cancellationToken);
}
