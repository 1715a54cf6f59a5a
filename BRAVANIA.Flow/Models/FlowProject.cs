/*
 * Models an in-memory Flow project: device flows, stations that each own their flows, action
 * bindings and variables, and project-wide global variables and system slot bindings. Variable
 * definitions and run values are kept apart. Run values exist only after InitializeVariables, so
 * call it after definitions are loaded or edited and before anything reads Variables. AllFlows is
 * evaluated lazily: it gives the device flows first and then each station's flows in station
 * order, as the lists stand at enumeration time. DeviceFlows, Stations, Variables and Flows have
 * no setters, so callers fill them in place.
 */
using BRAVANIA.Equipment.Actions;
using BRAVANIA.Variable.Models;

namespace BRAVANIA.Flow.Models
{
    /// <summary>
    /// Flow 工程：设备流程、工站及其流程、全局变量与系统槽位绑定。
    /// </summary>
    public sealed class FlowProject
    {
        /// <summary>工程标识。</summary>
        public Guid Id { get; set; }

        /// <summary>工程名称。</summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>工程目录；新建未保存时为空。</summary>
        public string Path { get; set; } = string.Empty;

        /// <summary>版本。</summary>
        public string Version { get; set; } = string.Empty;

        /// <summary>说明。</summary>
        public string Description { get; set; } = string.Empty;

        /// <summary>所属机型。</summary>
        public string MachineTypeId { get; set; } = string.Empty;

        /// <summary>创建时间。</summary>
        public DateTime CreatedAt { get; set; }

        /// <summary>修改时间。</summary>
        public DateTime ModifiedAt { get; set; }

        /// <summary>主流程名称。</summary>
        public string MainFlowName { get; set; } = string.Empty;

        /// <summary>打开的标签页。</summary>
        public List<string> OpenTabs { get; set; } = new();

        /// <summary>系统槽位到流程的绑定。</summary>
        public Dictionary<SystemFlowSlot, EquipmentActionBinding> SystemFlowBindings { get; set; } = new();

        /// <summary>设备流程。</summary>
        public List<FlowDef> DeviceFlows { get; } = new();

        /// <summary>工站。</summary>
        public List<FlowStation> Stations { get; } = new();

        /// <summary>全局变量定义。</summary>
        public List<FlowLocalVariable> GlobalVariables { get; set; } = new();

        /// <summary>全局变量运行值，由 <see cref="InitializeVariables"/> 生成。</summary>
        public Dictionary<string, FlowVariable> Variables { get; } = new();

        /// <summary>设备流程与各工站流程。</summary>
        public IEnumerable<FlowDef> AllFlows => DeviceFlows.Concat(Stations.SelectMany(station => station.Flows));

        /// <summary>添加工站。</summary>
        public void AddStation(FlowStation station) => Stations.Add(station);

        /// <summary>按定义生成全局变量与工站变量的运行值。</summary>
        public void InitializeVariables()
        {
            // The global dictionary is rebuilt first and then each station's dictionary. Fill
            // clears each one, so calling this again discards any run values written since the
            // last call.
            FlowVariable.Fill(Variables, GlobalVariables);
            // Each station fills its own dictionary, so a station variable may share its name with
            // a global one without either being overwritten.
            foreach (var station in Stations)
                FlowVariable.Fill(station.Variables, station.LocalVariables);
        }
    }

    /// <summary>
    /// 工站。
    /// </summary>
    public sealed class FlowStation
    {
        /// <summary>工站标识。</summary>
        public Guid Id { get; set; }

        /// <summary>所属设备模块。</summary>
        public string? EquipmentModuleId { get; set; }

        /// <summary>工站键。</summary>
        public string StationKey { get; set; } = string.Empty;

        /// <summary>工站名称。</summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>动作到流程的绑定。</summary>
        public Dictionary<StationActionKey, EquipmentActionBinding> ActionBindings { get; set; } = new();

        /// <summary>工站变量定义。</summary>
        public List<FlowLocalVariable> LocalVariables { get; set; } = new();

        /// <summary>工站变量运行值。</summary>
        public Dictionary<string, FlowVariable> Variables { get; } = new();

        /// <summary>工站流程。</summary>
        public List<FlowDef> Flows { get; } = new();

        /// <summary>添加流程。</summary>
        public void AddFlow(FlowDef flow) => Flows.Add(flow);
    }

    /// <summary>
    /// 变量定义。
    /// </summary>
    public sealed class FlowLocalVariable
    {
        /// <summary>变量名。</summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>值类型。</summary>
        public VarType Type { get; set; }

        /// <summary>初始值。</summary>
        public object? Value { get; set; }
    }

    /// <summary>
    /// 变量运行值。
    /// </summary>
    public sealed class FlowVariable
    {
        /// <summary>变量名。</summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>值类型。</summary>
        public VarType Type { get; set; }

        /// <summary>当前值。</summary>
        public object? Value { get; set; }

        /// <summary>
        /// Rebuilds target from the definitions in their order. Each value is converted to its
        /// definition's type. Example: definitions x (Int, "5") and then x (Int, "7") leave a
        /// single entry named x, which is built from the second definition.
        /// </summary>
        internal static void Fill(Dictionary<string, FlowVariable> target, IEnumerable<FlowLocalVariable> definitions)
        {
            // Clearing first drops run values whose definitions were removed, so target always
            // matches the current definitions.
            target.Clear();
            foreach (var definition in definitions)
            {
                // Assigning through the indexer, rather than calling Add, lets a duplicate name
                // replace the earlier entry instead of throwing.
                target[definition.Name] = new FlowVariable
                {
                    Name = definition.Name,
                    Type = definition.Type,
                    Value = VariableValueConverter.ConvertValue(definition.Type, definition.Value),
                };
            }
        }
    }

    /// <summary>
    /// 工站动作。
    /// </summary>
    public enum StationActionKey
    {
        /// <summary>
        /// Initialize is value zero. This enum and SystemFlowSlot have the same member names but
        /// are separate types, so a value of one cannot be used as a key of the other's dictionary
        /// without a cast.
        /// </summary>
        Initialize,
        Reset,
        Run,
    }

    /// <summary>
    /// 系统流程槽位。
    /// </summary>
    public enum SystemFlowSlot
    {
        Initialize,
        Reset,
        Run,
    }
}
