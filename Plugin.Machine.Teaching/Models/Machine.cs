/*
 * Defines the Teaching machine type: its identity and localized texts, its starting flow project,
 * and the recipe tree it edits. CreateFlowProject first tries to load a packaged template from a
 * Templates folder beside the assembly, which needs both the storage service and the logger. It
 * falls back to a project built in code when either service is missing or the template is absent,
 * unreadable or throws. That built-in project holds one station with three flows (Init, Reset and
 * Loop), each a Start node wired to an End node. MachineRecipe exposes two AxisRecipe and two
 * ValveRecipe parts, whose leaf values are read and written by index through IRecipeNode.
 */
using BRAVANIA.Core.Abstractions;
using BRAVANIA.Equipment.Recipes;
using BRAVANIA.Flow.Abstractions;
using BRAVANIA.Flow.Models;
using BRAVANIA.Plugin.SDK.Hardware;
using BRAVANIA.Plugin.SDK.Registration;
using BRAVANIA.UI.Foundation.Localization;

namespace Plugin.Machine.Teaching.Models;

/// <summary>
/// MachineDef subclass that supplies the Teaching identity, flow project and recipe; MachineModule
/// registers it as a singleton, so its two fields are set once, from the constructor.
/// </summary>
[Singleton<IFlowProjectTemplateProvider>]
internal sealed class Machine : MachineDef
{
    /// <summary>
    /// Both dependencies are optional; if either is null, TryLoadTemplateProject returns null at
    /// once and CreateFlowProject always builds the skeleton.
    /// </summary>
    private readonly IFlowProjectStorageService? _flowProjectStorageService;
    private readonly ILogService? _logger;

    public override string MachineId => TeachingIds.MachineId;

    /// <summary>
    /// Loc.T takes a resource key and a Chinese default text; the key is looked up among the
    /// resources MachineModule.OnInitialized registers.
    /// </summary>
    public override string MachineTypeName => Loc.T( "Teaching.MachineTypeName", "Teaching XZ 双轴演示" );

    public override string MachineFamilyId => TeachingIds.MachineFamilyId;

    public override string MachineFamilyVersion => TeachingIds.MachineFamilyVersion;

    public override string Description => Loc.T( "Teaching.MachineDescription", "极简 XZ 双轴教学机型：2 轴 + 8 DI + 4 DO，走仿真板卡，无需真实硬件" );

    public override int Order => 20;

    /// <summary>
    /// Each call returns a new MachineRecipe whose parts start as fresh instances with all values
    /// at zero.
    /// </summary>
    public override IRecipeNode CreateRecipe() => new MachineRecipe();

    public Machine( IFlowProjectStorageService? flowProjectStorageService = null, ILogService? logger = null )
    {
        _flowProjectStorageService = flowProjectStorageService;
        _logger = logger;
    }

    /// <summary>
    /// Template first, skeleton second: any null from TryLoadTemplateProject, whether from missing
    /// services, a missing file, a null load or an exception, yields the built-in project.
    /// </summary>
    public override FlowProject CreateFlowProject()
    {
        return TryLoadTemplateProject()
            ?? CreateSkeletonProject();
    }

    /// <summary>
    /// Returns null instead of throwing on every failure path, so the caller can always fall back.
    /// </summary>
    private FlowProject? TryLoadTemplateProject()
    {
        if ( _flowProjectStorageService is null || _logger is null )
        {
            return null;
        }

        try
        {
            // Example: with the assembly in <dir>, the template folder is
            // <dir>/Templates/TeachingDemoFlow; AppContext.BaseDirectory is used when no directory
            // can be taken from Location.
            var assemblyDir = Path.GetDirectoryName( typeof( Machine ).Assembly.Location ) ?? AppContext.BaseDirectory;
            var templateDir = Path.Combine( assemblyDir, "Templates", TeachingIds.FlowTemplateId );
            // Only project.json is checked; a folder without that file counts as missing and is
            // logged as a warning.
            if ( !File.Exists( Path.Combine( templateDir, "project.json" ) ) )
            {
                _logger.Warn( $"Teaching 流程模板缺失，回退空骨架: {templateDir}" );
                return null;
            }

            // A null result is handled like a missing template: logged as a warning and replaced
            // by the skeleton.
            var loaded = _flowProjectStorageService.LoadProject( templateDir );
            if ( loaded is null )
            {
                _logger.Warn( $"Teaching 流程模板加载失败，回退空骨架: {templateDir}" );
                return null;
            }

            // The loaded project keeps no Path from the template folder, and its MachineTypeId is
            // set to this machine's id whatever the template file stored.
            loaded.Path = string.Empty;
            loaded.MachineTypeId = MachineId;

            return loaded;
        }
        catch ( Exception ex )
        {
            // Any exception from path lookup or loading is logged together with the exception and
            // turned into null, so a broken template does not stop CreateFlowProject from
            // returning a project.
            _logger.Error( "Teaching 流程模板加载异常，回退空骨架", ex );
            return null;
        }
    }

    /// <summary>
    /// Builds the fallback project in code: one station and three flows with the fixed ids from
    /// TeachingIds.Flows. Each flow holds just a Start node at (0, 0), connected from its Out port
    /// to the In port of an End node at (0, 240).
    /// </summary>
    private FlowProject CreateSkeletonProject()
    {
        // Node ids are fixed literals, so every skeleton gets identical node ids; each flow's
        // connection refers to these same variables, which keeps node and connection ids in step.
        var initStartId = new Guid( "e5f6a7b8-9c0d-1e2f-3a4b-456789012345" );
        var initEndId = new Guid( "f6a7b8c9-0d1e-2f3a-4b5c-567890123456" );
        var resetStartId = new Guid( "63d1d809-d296-4cc7-a962-2ecdd2417b7c" );
        var resetEndId = new Guid( "39a77706-25cf-40de-9c6c-e4ce9a2e8f5b" );
        var loopStartId = new Guid( "c9d0e1f2-3a4b-5c6d-7e8f-890123456789" );
        var loopEndId = new Guid( "d0e1f2a3-4b5c-6d7e-8f9a-901234567890" );
        // Start and End labels are looked up once and shared by all three flows.
        var startName = Loc.T( "Teaching.NodeStart", "开始" );
        var endName = Loc.T( "Teaching.NodeEnd", "结束" );

        // MainFlowName names the Loop flow, the only flow added with Category Main; Init and Reset
        // are added as JogStart entries.
        var project = new FlowProject
        {
            Id = TeachingIds.FlowProjectId,
            Name = "Teaching",
            Version = TeachingIds.FlowProjectVersion,
            Description = Loc.T( "Teaching.ProjectDescription", "XZ 双轴教学演示：初始化、复位与运行三个状态入口 Flow" ),
            MachineTypeId = MachineId,
            MainFlowName = TeachingIds.Flows.Loop,
        };

        var station = new FlowStation
        {
            Name = "工作站",
        };

        station.AddFlow( new FlowDef
        {
            Id = TeachingIds.Flows.InitId,
            Name = TeachingIds.Flows.Init,
            Category = FlowCategory.JogStart,
            Description = "工作站初始化入口：完成上线前准备",
            Nodes =
            [
                new FlowNodeData
                {
                    Id = initStartId,
                    NodeType = "Start",
                    Name = startName,
                    X = 0,
                    Y = 0,
                    Depth = 0,
                    IsEnabled = true,
                },
                new FlowNodeData
                {
                    Id = initEndId,
                    NodeType = "End",
                    Name = endName,
                    X = 0,
                    Y = 240,
                    Depth = 0,
                    IsEnabled = true,
                },
            ],
            Connections =
            [
                new FlowConnection
                {
                    SourceNodeId = initStartId,
                    SourcePort = "Out",
                    TargetNodeId = initEndId,
                    TargetPort = "In",
                },
            ],
        } );

        station.AddFlow( new FlowDef
        {
            Id = TeachingIds.Flows.ResetId,
            Name = TeachingIds.Flows.Reset,
            Category = FlowCategory.JogStart,
            Description = "工作站复位入口：归零各轴并清理可恢复故障",
            Nodes =
            [
                new FlowNodeData
                {
                    Id = resetStartId,
                    NodeType = "Start",
                    Name = startName,
                    X = 0,
                    Y = 0,
                    Depth = 0,
                    IsEnabled = true,
                },
                new FlowNodeData
                {
                    Id = resetEndId,
                    NodeType = "End",
                    Name = endName,
                    X = 0,
                    Y = 240,
                    Depth = 0,
                    IsEnabled = true,
                },
            ],
            Connections =
            [
                new FlowConnection
                {
                    SourceNodeId = resetStartId,
                    SourcePort = "Out",
                    TargetNodeId = resetEndId,
                    TargetPort = "In",
                },
            ],
        } );

        station.AddFlow( new FlowDef
        {
            Id = TeachingIds.Flows.LoopId,
            Name = TeachingIds.Flows.Loop,
            Category = FlowCategory.Main,
            Description = "工作站运行入口：周期性执行工艺动作",
            Nodes =
            [
                new FlowNodeData
                {
                    Id = loopStartId,
                    NodeType = "Start",
                    Name = startName,
                    X = 0,
                    Y = 0,
                    Depth = 0,
                    IsEnabled = true,
                },
                new FlowNodeData
                {
                    Id = loopEndId,
                    NodeType = "End",
                    Name = endName,
                    X = 0,
                    Y = 240,
                    Depth = 0,
                    IsEnabled = true,
                },
            ],
            Connections =
            [
                new FlowConnection
                {
                    SourceNodeId = loopStartId,
                    SourcePort = "Out",
                    TargetNodeId = loopEndId,
                    TargetPort = "In",
                },
            ],
        } );

        // The station is attached only after all three flows have been added to it, and then the
        // finished project is returned.
        project.AddStation( station );
        return project;
    }

    /// <summary>
    /// Root recipe node with no values of its own, only four child parts. The attribute metadata
    /// and the explicit RecipeParts list carry the same names and orders, so they are kept
    /// identical.
    /// </summary>
    public sealed class MachineRecipe : IRecipeNode
    {
        [RecipePart( "X 轴", Order = 10 )]
        public AxisRecipe XAxis { get; set; } = new();

        [RecipePart( "Z 轴", Order = 20 )]
        public AxisRecipe ZAxis { get; set; } = new();

        [RecipePart( "气阀 1", Order = 30 )]
        public ValveRecipe Valve1 { get; set; } = new();

        [RecipePart( "气阀 2", Order = 40 )]
        public ValveRecipe Valve2 { get; set; } = new();

        /// <summary>
        /// With an empty item list, GetRecipeItem and SetRecipeItem throw
        /// ArgumentOutOfRangeException for every index.
        /// </summary>
        IReadOnlyList<RecipeItemInfo> IRecipeNode.RecipeItems => [];

        /// <summary>
        /// A part's position in this list is the index GetRecipePart expects: position 0 is XAxis
        /// through position 3 for Valve2, matching Order 10 to 40.
        /// </summary>
        IReadOnlyList<RecipePartInfo> IRecipeNode.RecipeParts =>
        [
            new( nameof( XAxis ), "X 轴", typeof( AxisRecipe ), 10 ),
            new( nameof( ZAxis ), "Z 轴", typeof( AxisRecipe ), 20 ),
            new( nameof( Valve1 ), "气阀 1", typeof( ValveRecipe ), 30 ),
            new( nameof( Valve2 ), "气阀 2", typeof( ValveRecipe ), 40 ),
        ];

        object? IRecipeNode.GetRecipeItem( int index ) => index switch
        {
            _ => throw new ArgumentOutOfRangeException( nameof( index ) ),
        };

        void IRecipeNode.SetRecipeItem( int index, object? value )
        {
            switch ( index )
            {
                default:
                    throw new ArgumentOutOfRangeException( nameof( index ) );
            }
        }

        /// <summary>
        /// The properties start as new instances but have public setters; if one is set to null,
        /// the ?? throws InvalidOperationException instead of returning null. Example: index 2
        /// returns Valve1, while index 4 or -1 throws ArgumentOutOfRangeException.
        /// </summary>
        IRecipeNode IRecipeNode.GetRecipePart( int index ) => index switch
        {
            0 => XAxis ?? throw new InvalidOperationException( "配方 Part X 轴 未初始化或不是生成式配方类型。" ),
            1 => ZAxis ?? throw new InvalidOperationException( "配方 Part Z 轴 未初始化或不是生成式配方类型。" ),
            2 => Valve1 ?? throw new InvalidOperationException( "配方 Part 气阀 1 未初始化或不是生成式配方类型。" ),
            3 => Valve2 ?? throw new InvalidOperationException( "配方 Part 气阀 2 未初始化或不是生成式配方类型。" ),
            _ => throw new ArgumentOutOfRangeException( nameof( index ) ),
        };
    }

    /// <summary>
    /// Leaf recipe for one axis, with two double items and no child parts; GetRecipePart throws for
    /// every index.
    /// </summary>
    public sealed class AxisRecipe : IRecipeNode
    {
        [RecipeItem( "目标位置", Order = 10, Unit = "mm" )]
        public double Position { get; set; }

        [RecipeItem( "运行速度", Order = 20, Unit = "mm/s", Min = 0 )]
        public double Speed { get; set; }

        /// <summary>
        /// Index 0 is Position and index 1 is Speed here, in GetRecipeItem and in SetRecipeItem;
        /// reordering one without the others would swap the two values.
        /// </summary>
        IReadOnlyList<RecipeItemInfo> IRecipeNode.RecipeItems =>
        [
            new( nameof( Position ), "目标位置", typeof( double ), Order: 10, Unit: "mm" ),
            new( nameof( Speed ), "运行速度", typeof( double ), Order: 20, Unit: "mm/s", Min: 0 ),
        ];

        IReadOnlyList<RecipePartInfo> IRecipeNode.RecipeParts => [];

        object? IRecipeNode.GetRecipeItem( int index ) => index switch
        {
            0 => Position,
            1 => Speed,
            _ => throw new ArgumentOutOfRangeException( nameof( index ) ),
        };

        /// <summary>
        /// Values arrive as object and are converted to double by RecipeValue.ConvertTo before
        /// being stored. Speed's Min of 0 is declared only as metadata, and this setter stores the
        /// converted value as is.
        /// </summary>
        void IRecipeNode.SetRecipeItem( int index, object? value )
        {
            switch ( index )
            {
                case 0:
                    Position = RecipeValue.ConvertTo<double>( value );
                    break;
                case 1:
                    Speed = RecipeValue.ConvertTo<double>( value );
                    break;
                default:
                    throw new ArgumentOutOfRangeException( nameof( index ) );
            }
        }

        IRecipeNode IRecipeNode.GetRecipePart( int index ) => index switch
        {
            _ => throw new ArgumentOutOfRangeException( nameof( index ) ),
        };
    }

    /// <summary>
    /// Leaf recipe with a single OpenTime item in seconds; unlike the AxisRecipe items, it declares
    /// no Order.
    /// </summary>
    public sealed class ValveRecipe : IRecipeNode
    {
        [RecipeItem( "开启时间", Unit = "s", Min = 0 )]
        public double OpenTime { get; set; }

        IReadOnlyList<RecipeItemInfo> IRecipeNode.RecipeItems =>
        [
            new( nameof( OpenTime ), "开启时间", typeof( double ), Unit: "s", Min: 0 ),
        ];

        IReadOnlyList<RecipePartInfo> IRecipeNode.RecipeParts => [];

        object? IRecipeNode.GetRecipeItem( int index ) => index switch
        {
            0 => OpenTime,
            _ => throw new ArgumentOutOfRangeException( nameof( index ) ),
        };

        /// <summary>
        /// Only index 0 is accepted, and its value is converted to double as in AxisRecipe; any
        /// other index throws ArgumentOutOfRangeException.
        /// </summary>
        void IRecipeNode.SetRecipeItem( int index, object? value )
        {
            switch ( index )
            {
                case 0:
                    OpenTime = RecipeValue.ConvertTo<double>( value );
                    break;
                default:
                    throw new ArgumentOutOfRangeException( nameof( index ) );
            }
        }

        IRecipeNode IRecipeNode.GetRecipePart( int index ) => index switch
        {
            _ => throw new ArgumentOutOfRangeException( nameof( index ) ),
        };
    }
}
