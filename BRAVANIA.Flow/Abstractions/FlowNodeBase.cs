/*
 * Base class for flow nodes. The constructor builds the port lists through the overridable
 * InitializePorts, then appends a "Fail" output port when the node allows it. Node type and group
 * come from the concrete class's own [FlowNode] attribute, which is looked up lazily and cached.
 * Subclasses implement ExecuteAsync and build its result with Success or Failure, whose port name
 * picks the next output. Shared helpers cover simulated runs, polling waits and strict integer
 * parameters.
 */
using Newtonsoft.Json;
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Flow.Abstractions.Values;
using BRAVANIA.Flow.Models;
using BRAVANIA.Flow.Contracts.Interfaces;
using BRAVANIA.Variable.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace BRAVANIA.Flow.Abstractions
{
    /// <summary>
    /// Flow 节点运行时基类。
    /// 负责基础生命周期、端口、失败端口约定与节点元数据输出，
    /// 不直接承载 MCP 工具契约、发布心跳或插件实例类型。
    /// </summary>
    public abstract class FlowNodeBase : IFlowNode
    {
        protected readonly ILogService? Logger;

        public Guid Id { get; } = Guid.NewGuid();
        public string Name { get; set; } = string.Empty;
        public bool IsEnabled { get; set; } = true;

        // NodeType 与 Group 改为运行时读取 [FlowNode] 声明，消除字符串硬编码与类名漂移风险。
        private FlowNodeAttribute? _declared;
        /// <summary>
        /// The lookup uses inherit: false, so a subclass without its own [FlowNode] gets no
        /// attribute, even if its base class declares one. A found attribute is cached in
        /// _declared, but a null result is not, so a class with no attribute repeats the reflection
        /// lookup on each read.
        /// </summary>
        private FlowNodeAttribute? Declared => _declared ??= GetType().GetCustomAttribute<FlowNodeAttribute>(inherit: false);

        /// <summary>
        /// Without an attribute the runtime class name is used, so renaming the class changes the
        /// node type.
        /// </summary>
        public virtual string NodeType => Declared?.NodeType ?? GetType().Name;

        /// <summary>
        /// A missing attribute maps to FlowNodeGroup.Unknown before the display name is looked up.
        /// </summary>
        public virtual string Group => FlowNodeGroupInfo.GetDisplayName(Declared?.GroupKind ?? FlowNodeGroup.Unknown);

        /// <summary>
        /// Callers see read-only views, while subclasses change ports through the protected lists
        /// below.
        /// </summary>
        public IReadOnlyList<IFlowPort> InputPorts => _inputPorts;
        public IReadOnlyList<IFlowPort> OutputPorts => _outputPorts;

        protected readonly List<FlowPort> _inputPorts = new();
        protected readonly List<FlowPort> _outputPorts = new();

        /// <summary>
        /// InitializePorts and AutoAddFailPort are virtual calls made here, so overrides run before
        /// the derived constructor body. They must not depend on fields that the derived
        /// constructor sets.
        /// </summary>
        protected FlowNodeBase(ILogService? logger = null)
        {
            Logger = logger;
            InitializePorts();

            // 自动添加失败输出端口（如果有输出端口且未显式声明Fail端口）
            if (AutoAddFailPort && _outputPorts.Count > 0 && !_outputPorts.Any(p => p.Name == "Fail"))
            {
                // The Fail port is appended after all declared outputs, so it always comes last,
                // and it is not required.
                _outputPorts.Add(new FlowPort("Fail", typeof(object), false));
            }
        }

        /// <summary>
        /// Override to return false when a node should get no automatic Fail port.
        /// </summary>
        protected virtual bool AutoAddFailPort => true;

        /// <summary>
        /// The default is one required "In" input and one "Out" output, both typed object.
        /// Overrides replace this layout instead of adding to it.
        /// </summary>
        protected virtual void InitializePorts()
        {
            _inputPorts.Add(new FlowPort("In", typeof(object), true));
            _outputPorts.Add(new FlowPort("Out", typeof(object), false));
        }

        public virtual FlowValidationResult Validate() => new FlowValidationResult { IsValid = true };

        public abstract Task<FlowNodeResult> ExecuteAsync(IFlowContext context, CancellationToken ct = default);

        /// <summary>
        /// The result routes to "Out" unless another port name is given.
        /// </summary>
        protected FlowNodeResult Success(object? output = null, string nextPort = "Out")
            => new FlowNodeResult { Success = true, Output = output, NextPortName = nextPort };

        /// <summary>
        /// NextPortName stays null unless a port such as "Fail" is passed in explicitly.
        /// </summary>
        protected FlowNodeResult Failure(string message, string? nextPort = null)
            => new FlowNodeResult { Success = false, ErrorMessage = message, NextPortName = nextPort };

        /// <summary>
        /// Stands in for real work. It logs the reason and waits delayMs only when that value is
        /// positive. A cancel during the wait becomes a Failure result instead of an exception.
        /// </summary>
        protected async Task<FlowNodeResult> Simulate(string reason, int delayMs = 0, CancellationToken ct = default)
        {
            Logger?.Info($"[FlowNode {NodeType}] 模拟执行: {reason}");
            if (delayMs > 0)
            {
                try
                {
                    await Task.Delay(delayMs, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return Failure("模拟执行已取消。");
                }
            }
            return Success();
        }

        /// <summary>
        /// 协作式轮询等待条件成立，替代 Thread.Sleep 进行状态等待。
        /// </summary>
        protected static async Task<bool> WaitUntilAsync(Func<bool> condition, int timeoutMs, int pollIntervalMs = 50, CancellationToken ct = default)
        {
            // Unlike Simulate, a cancel here surfaces as OperationCanceledException, either from
            // the check at the loop top or from the delay.
            if (condition == null)
            {
                throw new ArgumentNullException(nameof(condition));
            }

            if (timeoutMs < 0)
            {
                timeoutMs = 0;
            }

            if (pollIntervalMs <= 0)
            {
                pollIntervalMs = 50;
            }

            // The condition is tested before the deadline, so a timeout of 0 still checks once.
            // The whole wait can run past the timeout by up to one interval. With a timeout of 120
            // and an interval of 50, checks fall at about 0, 50, 100 and 150 ms, and false is
            // returned after the last one.
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                if (condition())
                {
                    return true;
                }

                if (DateTime.UtcNow >= deadline)
                {
                    return false;
                }

                await Task.Delay(pollIntervalMs, ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// 将 <see cref="ParamValue"/> 解析为严格整数（无小数部分、无精度损失），非法输入返回 <paramref name="fallback"/>。
        /// </summary>
        /// <param name="context">运行上下文，用于解析变量引用。</param>
        /// <param name="value">参数值（变量引用或字面量均可）。</param>
        /// <param name="fallback">解析失败时的默认值。</param>
        /// <param name="label">日志中的参数标签。</param>
        protected static (int Value, string? ErrorMessage) ResolveIntParameter(
            IFlowContext context,
            ParamValue value,
            int fallback,
            string label)
        {
            // Every failure path returns the fallback together with a message, so callers must
            // test ErrorMessage rather than the value.
            if (value.IsEmpty)
            {
                return (fallback, $"{label}未设置");
            }

            // The value is resolved as a double, so integer, double and numeric-text sources all
            // go through one path.
            object? raw = value.Resolve(context, VarType.Double);
            if (raw == null)
            {
                return (fallback, $"{label}未设置");
            }

            double asDouble;
            try
            {
                asDouble = Convert.ToDouble(raw, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return (fallback, $"{label}无法转换为数值: {raw}");
            }

            // 严格整数：不接受小数（含负数），避免配方里的 1.9 被截断成 1 误判。
            double snapped = Math.Round(asDouble);
            // Math.Round rounds halves to even. For 2.5 it gives 2, and the 0.5 gap is rejected.
            // For 3.0000000001 the gap is within 1e-9, so the value is taken as 3.
            if (Math.Abs(asDouble - snapped) > 1e-9)
            {
                return (fallback, $"{label}必须为整数: {asDouble.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
            }
            // A value such as 3e9 passes the whole-number test but is over int.MaxValue, so it
            // gets the fallback.
            if (snapped < int.MinValue || snapped > int.MaxValue)
            {
                return (fallback, $"{label}超出整数范围: {asDouble.ToString(System.Globalization.CultureInfo.InvariantCulture)}");
            }
            return ((int)snapped, null);
        }
    }
}
