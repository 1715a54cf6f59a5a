/*
 * Lists the node groups and the safety policy levels, and maps a group to and from its name.
 * GetDisplayName gives the enum member name, and Parse reads that name back while ignoring case
 * and surrounding spaces. Null, blank or unknown text yields Unknown, as does numeric text for an
 * undefined value such as "99".
 */
namespace BRAVANIA.Flow.Abstractions
{
    /// <summary>
    /// 节点分组。
    /// </summary>
    public enum FlowNodeGroup
    {
        /// <summary>
        /// Unknown is value zero, so it is both the default of an unset group and the fallback that
        /// Parse returns.
        /// </summary>
        Unknown,
        Flow,
        Trigger,
        Interaction,
        Logic,
        Calculation,
        Log,
        Alarm,
        Recipe,
        Variable,
        Disposition,
        DataStructure,
        Equipment,
        EquipmentVariable,
        EquipmentAlarm,
        EquipmentRecipe,
        EquipmentMaintenance,
        EquipmentOperation,
        EquipmentMotion,
        Vision,
        Communication,
        Technology,
        Process,
        General,
        Socket,
        GRPC,
        UART,
        EtherCAT,
        EtherNet,
    }

    /// <summary>
    /// 节点分组名称：<see cref="GetDisplayName"/> 给出的名称可由 <see cref="Parse"/> 读回。
    /// </summary>
    public static class FlowNodeGroupInfo
    {
        /// <summary>分组的名称。</summary>
        public static string GetDisplayName(FlowNodeGroup group) => group.ToString();

        /// <summary>按名称（不区分大小写）解析分组，无法识别时为 Unknown。</summary>
        public static FlowNodeGroup Parse(string? text)
            => Enum.TryParse<FlowNodeGroup>(text?.Trim(), ignoreCase: true, out var group) && Enum.IsDefined(group)
                ? group
                : FlowNodeGroup.Unknown;
    }

    /// <summary>
    /// 节点安全策略。
    /// </summary>
    public enum FlowNodeSafetyPolicy
    {
        /// <summary>
        /// None is value zero, so an unset safety policy reads as None.
        /// </summary>
        None,
        Optional,
        Required,
    }
}
