/*
 * Holds the fixed identifiers and names that Machine and MachineModule use for the Teaching
 * machine, its flow project, its template folder and its localization resource.
 */
namespace Plugin.Machine.Teaching.Models;

/// <summary>
/// Teaching 机型的稳定标识常量
/// </summary>
public static class TeachingIds
{
    public const string MachineId = "Teaching";

    public const string MachineFamilyId = "Teaching.XZ";
    public const string MachineFamilyVersion = "1.0.0";
    public const string PluginId = "Plugin.Machine.Teaching";
    public const string LocalizationResource = "Teaching";
    public const string EquipmentDescription = "XZ 双轴教学演示机型";

    /// <summary>
    /// Fixed Guids keep the skeleton project and its three flows under the same ids every time the
    /// project is built.
    /// </summary>
    public static readonly Guid FlowProjectId = new( "a1b2c3d4-5e6f-7a8b-9c0d-ef1234567890" );
    public const string FlowProjectVersion = "1.0.0";
    public const string FlowTemplateId = "TeachingDemoFlow";

    public static class Flows
    {
        public static readonly Guid InitId = new( "d4e5f6a7-8b9c-0d1e-2f3a-345678901234" );
        public static readonly Guid ResetId = new( "7a83b1b1-dc34-4a86-b72d-03db1248bd0f" );
        public static readonly Guid LoopId = new( "b8c9d0e1-2f3a-4b5c-6d7e-789012345678" );

        /// <summary>
        /// Flow names also act as identifiers: Machine sets MainFlowName to Loop, so renaming it
        /// changes which flow is named as the main one.
        /// </summary>
        public const string Init = "初始化";
        public const string Reset = "复位";
        public const string Loop = "运行循环";
    }

    public static class FlowNodeNames
    {
        public const string Start = "开始";
        public const string End = "结束";
    }

    public static class Stations
    {
        public const string Work = "Work";
    }
}
