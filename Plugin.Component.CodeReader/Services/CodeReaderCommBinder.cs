using System;
using System.Collections.Generic;
using System.Linq;
using Plugin.Component.CodeReader.Abstractions;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Core.Events;
using BRAVANIA.Equipment.Events;
using BRAVANIA.Equipment.Parts;
using BRAVANIA.Plugin.SDK.Registration;

namespace Plugin.Component.CodeReader.Services;

/// <summary>
/// 读码器设备部件 <b>ICodeReaderCommSink</b> 通讯绑定器——把当前注入的
/// <b>ICommService</b> 派发进部件树里每颗读码器部件。
///
/// <para>
/// 派发时机：
/// </para>
/// <code>
///   启动 Start() → 扫一次部件树 attach +
///                  订阅 EqpRuntimeChangedEvent（装备重载时再 attach）
///   停止 Stop()  → attach(null) 解除
/// </code>
/// </summary>
[Singleton]
public sealed class CodeReaderCommBinder : IDisposable
{
    private readonly ISDMEventBus? _eventBus;
    private readonly IDevicePartTree? _partTree;
    private readonly ICommService? _comm;
    private readonly ILogService? _logger;

    private IDisposable? _runtimeSubscription;
    private bool _started;
    private readonly object _sync = new();

    public CodeReaderCommBinder(
        IDevicePartTree? partTree = null,
        ICommService? comm = null,
        ISDMEventBus? eventBus = null,
        ILogService? logger = null)
    {
        _partTree = partTree;
        _comm = comm;
        _eventBus = eventBus;
        _logger = logger;
    }

    /// <summary>
    /// 启动绑定：扫一次部件树 + 订阅运行时变更事件。
    /// 是否真正需要重连由 <see cref="ICodeReaderCommSink.AttachComm"/> 实现方判断。
    /// </summary>
    public void Start()
    {
        lock (_sync)
        {
            // Repeated Start calls are ignored; without this a second subscription would attach
            // twice per reload.
            if (_started) return;
            _started = true;

            // 初始扫一次
            AttachFromTree();

            // 装备重载 -> 部件树整体换新 -> 再 attach 一次
            // 回调同样持锁并检查 _started，Stop 之后到达的事件不会再 attach
            _runtimeSubscription = _eventBus?.Subscribe<EqpRuntimeChangedEvent>(_ =>
            {
                lock (_sync)
                {
                    if (_started) AttachFromTree();
                }
            });
        }
    }

    /// <summary>
    /// 停止绑定：解除订阅 + 把所有读码器部件的通讯 sink 置 null。
    /// </summary>
    public void Stop()
    {
        lock (_sync)
        {
            if (!_started) return;
            _started = false;
            // Unsubscribe before detaching so a reload event cannot re-attach parts after they are
            // cleared.
            _runtimeSubscription?.Dispose();
            _runtimeSubscription = null;
            DetachAll();
        }
    }

    public void Dispose() => Stop();

    /// <summary>
    /// Runs under the lock, from Start and from the event bus callback; the part list is snapshotted
    /// with ToArray so a tree read failure is caught before any part is touched.
    /// </summary>
    private void AttachFromTree()
    {
        IReadOnlyList<ICodeReaderCommSink> parts;
        try
        {
            // A missing tree or part tree service yields an empty list, so Start still succeeds
            // with nothing bound.
            parts = _partTree?.Tree?.PartsOfType<ICodeReaderCommSink>().ToArray()
                    ?? Array.Empty<ICodeReaderCommSink>();
        }
        catch (Exception ex)
        {
            _logger?.Warn($"读码器部件树读取失败：{ex.Message}");
            return;
        }

        // 按当前注入的 _comm 引用派发；实现方的 ReferenceEquals 短路会自动处理
        // "comm 没变"那种重复 attach。
        foreach (var p in parts)
        {
            // A null _comm is passed through as is, which puts every reader into the detached
            // state.
            p.AttachComm(_comm);
        }
    }

    private void DetachAll()
    {
        try
        {
            // Reads the current tree, so parts replaced by an equipment reload since the last
            // attach are the ones detached.
            foreach (var p in _partTree?.Tree?.PartsOfType<ICodeReaderCommSink>()
                              ?? Array.Empty<ICodeReaderCommSink>())
            {
                p.AttachComm(null);
            }
        }
        catch (Exception ex)
        {
            _logger?.Warn($"读码器通讯解绑失败：{ex.Message}");
        }
    }
}
