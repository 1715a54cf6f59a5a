/*
 * Picks a safety policy for a node from its group and its node-type name, in a fixed order of
 * precedence. Required wins first: a Process or Technology group, or a type name containing a
 * process token. Next, any group in NoneGroups gives None, even when the type name has an optional
 * token. Only after that do the optional groups or name tokens give Optional, and anything left
 * gives None.
 */
using System;
using System.Linq;

namespace BRAVANIA.Flow.Abstractions
{
    /// <summary>
    /// 根据节点运行时元数据推断安全策略（未标注节点的兜底）。
    /// </summary>
    public static class FlowNodeSafetyPolicyInference
    {
        private static readonly FlowNodeGroup[] NoneGroups =
        [
            FlowNodeGroup.Unknown, FlowNodeGroup.Flow, FlowNodeGroup.Trigger, FlowNodeGroup.Interaction,
            FlowNodeGroup.Logic, FlowNodeGroup.Calculation, FlowNodeGroup.Log, FlowNodeGroup.Alarm,
            FlowNodeGroup.Recipe, FlowNodeGroup.Variable, FlowNodeGroup.Disposition, FlowNodeGroup.DataStructure,
            FlowNodeGroup.Equipment, FlowNodeGroup.EquipmentVariable, FlowNodeGroup.EquipmentAlarm,
            FlowNodeGroup.EquipmentRecipe, FlowNodeGroup.EquipmentMaintenance, FlowNodeGroup.EquipmentOperation,
            FlowNodeGroup.Vision, FlowNodeGroup.Communication
        ];

        private static readonly FlowNodeGroup[] OptionalGroups =
        [
            FlowNodeGroup.Technology, FlowNodeGroup.General, FlowNodeGroup.Socket, FlowNodeGroup.GRPC,
            FlowNodeGroup.UART, FlowNodeGroup.EtherCAT, FlowNodeGroup.EtherNet
        ];

        private static readonly string[] OptionalNodeTypeTokens =
        [
            "Snapshot", "结果", "捕获", "贡献度", "特征", "日志", "结构", "查找", "读取",
            "Get", "Read", "Find", "Contribution", "Score", "Result", "Yield", "Mahalanobis"
        ];

        /// <summary>
        /// The group text is parsed into the enum first, then the same rules apply.
        /// </summary>
        public static FlowNodeSafetyPolicy Infer(string? nodeType, string? group)
            => Infer(nodeType, FlowNodeGroupInfo.Parse(group));

        public static FlowNodeSafetyPolicy Infer(string? nodeType, FlowNodeGroup group)
        {
            // A General-group node named "ProcessStart" is Required here, because the name test
            // comes before any group list.
            if (group == FlowNodeGroup.Process || group == FlowNodeGroup.Technology ||
                ContainsAny(nodeType, "Process", "制程", "工艺"))
            {
                return FlowNodeSafetyPolicy.Required;
            }

            // A Variable-group node named "ReadValue" gets None, because this group check comes
            // before the "Read" token test.
            if (NoneGroups.Contains(group))
            {
                return FlowNodeSafetyPolicy.None;
            }

            if (OptionalGroups.Contains(group) ||
                ContainsAny(nodeType, OptionalNodeTypeTokens))
            {
                return FlowNodeSafetyPolicy.Optional;
            }

            return FlowNodeSafetyPolicy.None;
        }

        /// <summary>
        /// The match is a case-insensitive substring test, so "getvalue" matches "Get". A null or
        /// blank value never matches.
        /// </summary>
        private static bool ContainsAny(string? value, params string[] candidates)
            => !string.IsNullOrWhiteSpace(value) &&
               candidates.Any(candidate => value.IndexOf(candidate, StringComparison.OrdinalIgnoreCase) >= 0);
    }
}
