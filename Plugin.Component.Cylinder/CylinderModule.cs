/*
 * Loads the cylinder component plugin, registering a singleton provider that tells the equipment
 * tree about the Cylinder part type. Initialization starts no background work and only writes a
 * log line.
 */
using Plugin.Component.Cylinder.Parts;
using BRAVANIA.Equipment.Parts;
using BRAVANIA.Plugin.SDK;
using BRAVANIA.Plugin.SDK.Registration;
using Microsoft.Extensions.DependencyInjection;

namespace Plugin.Component.Cylinder;

/// <summary>
/// 气缸部件插件 — 装配"气缸"部件模型：提供 CylinderPartTypeProvider 自动发现
/// 气缸组件的部件定义与实例化，无独立后台任务。
/// </summary>
[AutoRegister]
public class CylinderModule : PluginEntryBase
{
    /// <summary>
    /// A new metadata object is built on every read of this property.
    /// </summary>
    public override PluginMetadata Metadata => new()
    {
        Id = "Plugin.Component.Cylinder",
        Name = "气缸",
        Description = "气缸部件插件：单控/双控气缸伸出/缩回与到位确认（设备树 Cylinder 部件）",
        LoadOrder = 30
    };

    protected override Task OnInitializedAsync(IServiceProvider scope, CancellationToken ct)
    {
        Logger?.Info("气缸组件插件初始化完成（部件模型：设备树 Cylinder）");
        return Task.CompletedTask;
    }

    public override void ConfigureServices(IServiceCollection services)
    {
        services.AddSingleton<CylinderPartTypeProvider>();
        // The alias exposes the part type provider through IPartTypeProvider, naming the concrete
        // singleton registered on the line above as its implementation.
        services.AddSingletonAlias<IPartTypeProvider, CylinderPartTypeProvider>();
    }
}
