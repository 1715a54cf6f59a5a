using BRAVANIA.Equipment.Actions;

namespace BRAVANIA.Flow.Models
{
    /// <summary>
    /// 工程目录的 project.json：工程信息与流程文件索引。
    /// </summary>
    public sealed class FlowProjectIndex
    {
        /// <summary>格式版本（"2.0" 或 "3.0"）。</summary>
        public string? FormatVersion { get; set; }

        /// <summary>工程标识。</summary>
        public Guid Id { get; set; }

        /// <summary>工程名称。</summary>
        public string Name { get; set; } = string.Empty;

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
        public List<string>? OpenTabs { get; set; }

        /// <summary>系统槽位绑定。</summary>
        public Dictionary<SystemFlowSlot, EquipmentActionBinding>? SystemFlowBindings { get; set; }

        /// <summary>flows 目录下的设备流程文件名。</summary>
        public List<string>? DeviceFlowFiles { get; set; }

        /// <summary>工站。</summary>
        public List<FlowProjectStationIndex?>? Stations { get; set; }
    }

    /// <summary>
    /// project.json 中的工站条目。
    /// </summary>
    public sealed class FlowProjectStationIndex
    {
        /// <summary>工站标识。</summary>
        public Guid Id { get; set; }

        /// <summary>所属设备模块。</summary>
        public string? EquipmentModuleId { get; set; }

        /// <summary>工站键。</summary>
        public string StationKey { get; set; } = string.Empty;

        /// <summary>工站名称。</summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>动作绑定。</summary>
        public Dictionary<StationActionKey, EquipmentActionBinding>? ActionBindings { get; set; }

        /// <summary>工站变量。</summary>
        public List<FlowLocalVariable>? LocalVariables { get; set; }

        /// <summary>flows 目录下的工站流程文件名。</summary>
        public List<string>? FlowFiles { get; set; }
    }
}
