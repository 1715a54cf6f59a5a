/*
 * Publishes one part type descriptor that links the "Cylinder" key to CylinderPart, so the
 * equipment tree can create cylinder parts from its configuration.
 */
using Plugin.Component.Cylinder.Parts;
using BRAVANIA.Equipment.Parts;
using BRAVANIA.Plugin.SDK.Registration;

namespace Plugin.Component.Cylinder;

/// <summary>
/// 气缸部件类型提供者：向设备树登记 "Cylinder" 部件类型。
/// </summary>
[Singleton<IPartTypeProvider>]
public sealed class CylinderPartTypeProvider : IPartTypeProvider
{
    /// <summary>
    /// Static, so every provider instance hands out the same one-element array through PartTypes.
    /// </summary>
    private static readonly PartTypeDescriptor[] Types =
    {
        new PartTypeDescriptor("Cylinder", typeof(CylinderPart), "气缸（单控/双控）")
    };

    public IReadOnlyList<PartTypeDescriptor> PartTypes => Types;
}
