/*
 * Loads the Teaching machine module into a TestHost and checks what it registers. It also checks
 * the project the module creates, either from a bundled template or from a built-in skeleton when
 * storage is missing or fails, and the recipe it exposes. Load lets each test supply a storage
 * service or drop the log, and Create resolves the template provider and asks it for a project.
 */
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Equipment.Recipes;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Models;
using BRAVANIA.Flow.Serialization;
using BRAVANIA.Flow.Services;
using BRAVANIA.UI.Foundation.Localization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Plugin.Machine.Teaching;
using Plugin.Machine.Teaching.Models;

namespace BRAVANIA.Tests;

public class TeachingTests
{
    /// <summary>
    /// With storage null the test registers no IFlowProjectStorageService. With withLog false, the
    /// RecordingLog that TestHost registers as ILogService is removed, so the module runs without a
    /// log.
    /// </summary>
    private static TestHost Load(IFlowProjectStorageService? storage, bool withLog = true)
    {
        var host = TestHost.Load(services =>
        {
            if (storage != null) services.AddSingleton(storage);
            if (!withLog) services.RemoveAll<ILogService>();
        }, new MachineModule());
        return host;
    }

    private static FlowProject Create(TestHost host) => host.Container.Resolve<IFlowProjectTemplateProvider>().CreateFlowProject();

    /// <summary>
    /// LoadProject ignores the directory and returns whatever the delegate returns, or lets the
    /// delegate's exception escape.
    /// </summary>
    private sealed class FakeStorage(Func<FlowProject?> load) : IFlowProjectStorageService
    {
        public FlowProject? LoadProject(string directory) => load();
    }

    [Fact]
    public void Module_RegistersOneMachineAndItsResources()
    {
        var host = Load(null);

        // One object serves as both the template provider and the recipe provider.
        Assert.Same(host.Container.Resolve<IFlowProjectTemplateProvider>(), host.Container.Resolve<IMachineRecipeProvider>());
        // The cast gives access to LocalizationService.Registered, which must hold exactly one
        // entry: the name Teaching paired with the module's assembly.
        var registered = Assert.Single(((LocalizationService)host.Container.Resolve<ILocalizationService>()).Registered);
        Assert.Equal(("Teaching", typeof(MachineModule).Assembly), registered);
    }

    [Fact]
    public void CreateFlowProject_LoadsTheBundledTemplate()
    {
        var host = Load(new FlowProjectStorageService());

        var project = Create(host);

        Assert.Empty(host.Log.Lines);
        // A template project comes back with an empty Path, the Teaching machine type id and the
        // fixed project id.
        Assert.Equal((string.Empty, "Teaching", TeachingIds.FlowProjectId), (project.Path, project.MachineTypeId, project.Id));
        Assert.Equal(TeachingIds.Stations.Work, Assert.Single(project.Stations).StationKey);
        Assert.Equal(["初始化", "复位", "运行循环"], project.AllFlows.Select(f => f.Name));
    }

    [Fact]
    public void TemplateLoader_ChecksTheTemplateIdentity()
    {
        var assembly = typeof(MachineModule).Assembly;
        // Loading with the expected id succeeds, but the same template under a random id must
        // throw InvalidDataException. So the loader checks the project's identity, not just that
        // the folder is readable.
        var project = FlowProjectTemplate.Load(assembly, "Templates/TeachingDemoFlow", "Teaching", TeachingIds.FlowProjectId);
        Assert.Equal("运行循环", project.MainFlowName);

        Assert.Throws<InvalidDataException>(() =>
            FlowProjectTemplate.Load(assembly, "Templates/TeachingDemoFlow", "Teaching", Guid.NewGuid()));
    }

    [Fact]
    public void CreateFlowProject_WithoutStorage_BuildsTheSkeleton()
    {
        // With no storage registered, the provider builds a skeleton: three flows in a fixed id
        // order, categorised JogStart, JogStart, Main.
        var project = Create(Load(null));

        var flows = project.AllFlows.ToArray();
        Assert.Equal([TeachingIds.Flows.InitId, TeachingIds.Flows.ResetId, TeachingIds.Flows.LoopId], flows.Select(f => f.Id));
        Assert.Equal([FlowCategory.JogStart, FlowCategory.JogStart, FlowCategory.Main], flows.Select(f => f.Category));
        // Every skeleton flow is just a Start node wired to an End node by a single connection.
        foreach (var flow in flows)
        {
            var connection = Assert.Single(flow.Connections);
            Assert.Equal(["Start", "End"], flow.Nodes.Select(n => n.NodeType));
            Assert.Equal((flow.Nodes[0].Id, flow.Nodes[1].Id), (connection.SourceNodeId, connection.TargetNodeId));
        }
    }

    [Fact]
    public void CreateFlowProject_FallsBackWhenStorageFails()
    {
        // When storage returns null, a warning is logged and the skeleton's three flows are still
        // produced. When storage throws, an error is logged instead.
        var returnsNull = Load(new FakeStorage(() => null));
        Assert.Equal(3, Create(returnsNull).AllFlows.Count());
        Assert.Contains(returnsNull.Log.Lines, line => line.StartsWith("WARN Teaching 流程模板加载失败"));

        var throws = Load(new FakeStorage(() => throw new IOException("disk")));
        Assert.Equal(3, Create(throws).AllFlows.Count());
        Assert.Contains(throws.Log.Lines, line => line.StartsWith("ERROR Teaching 流程模板加载异常"));

        // Stays false because storage is never called when no ILogService is registered, yet the
        // skeleton is still built.
        var loaded = false;
        var noLog = Load(new FakeStorage(() => { loaded = true; return null; }), withLog: false);
        Assert.Equal(3, Create(noLog).AllFlows.Count());
        Assert.False(loaded);
    }

    [Fact]
    public void Recipe_ReadsAndSetsItemsThroughRecipeNodes()
    {
        // Four parts in display order: two axes, then two valves.
        var recipe = Load(null).Container.Resolve<IMachineRecipeProvider>().CreateRecipe();
        Assert.Equal(["X 轴", "Z 轴", "气阀 1", "气阀 2"], recipe.RecipeParts.Select(p => p.DisplayName));

        var x = recipe.GetRecipePart(0);
        // SetRecipeItem accepts a string or an int and reads back a double: "12.5" gives 12.5 and
        // 3 gives 3.0.
        x.SetRecipeItem(0, "12.5");
        Assert.Equal(12.5, x.GetRecipeItem(0));
        var valve2 = recipe.GetRecipePart(3);
        valve2.SetRecipeItem(0, 3);
        Assert.Equal(3.0, valve2.GetRecipeItem(0));

        // Part index 4 is past the four parts and item index 2 is out of range for X, so both
        // throw ArgumentOutOfRangeException.
        Assert.Throws<ArgumentOutOfRangeException>(() => recipe.GetRecipePart(4));
        Assert.Throws<ArgumentOutOfRangeException>(() => x.SetRecipeItem(2, 1.0));
    }
}
