/*
 * Registers the scanner part-type catalog, the transient read-code flow node and one comm binder
 * in a Microsoft DI service collection, then copies those registrations into the Prism container.
 * After the container is built, initialization resolves that single binder instance and starts it.
 */
using Microsoft.Extensions.DependencyInjection;
using Plugin.Component.CodeReader.Nodes;
using Plugin.Component.CodeReader.Services;
using Prism.Ioc;
using Prism.Modularity;
using BRAVANIA.Equipment.Parts;
using BRAVANIA.Plugin.SDK;
using BRAVANIA.Plugin.SDK.Registration;

namespace Plugin.Component.CodeReader;

/// <summary>
/// BRAVANIA 扫码枪组件模块：注册读码器部件类型与 CodeReader 节点实现。
/// </summary>
[AutoRegister]
public class CodeReaderModule : IModule
{
    /// <summary>
    /// 注册部件类型信息与 FlowNode。
    /// </summary>
    public void RegisterTypes(IContainerRegistry containerRegistry)
    {
        var services = new ServiceCollection();
        services.AddSingleton<CodeReaderPartTypeProvider>();
        services.AddSingletonAlias<IPartTypeProvider, CodeReaderPartTypeProvider>();
        services.AddTransient<CodeReaderNode>();
        services.AddSingleton<CodeReaderCommBinder>();
        ((IContainerExtension)containerRegistry).Populate(services);
    }

    /// <summary>
    /// 初始化：启动读码器通讯绑定器。
    /// </summary>
    public void OnInitialized(IContainerProvider containerProvider)
    {
        containerProvider.Resolve<CodeReaderCommBinder>().Start();
    }
}
