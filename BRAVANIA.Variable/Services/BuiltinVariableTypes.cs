/*
 * Fills a type registry with the core variable catalog: five categories first, then five basic
 * types and fifteen vision types, each bound to its VarType and owned by "Core". Sort orders step
 * by ten, with basic types at 0–40 and vision types at 100–240. A registry that sorts by SortOrder
 * therefore lists every basic type before any vision type.
 */
using BRAVANIA.Variable.Abstractions;
using BRAVANIA.Variable.Models;

namespace BRAVANIA.Variable.Services;

/// <summary>
/// Core 内建变量类型注册表：注册基础类型、视觉类型及其分类。
/// </summary>
public static class BuiltinVariableTypes
{
    /// <summary>
    /// Written into OwnerPluginId of every descriptor registered here.
    /// </summary>
    private const string CoreOwner = "Core";

    /// <summary>将全部核心类型与分类写入注册表。</summary>
    public static void RegisterAll(IVariableTypeRegistry registry)
    {
        // With VariableTypeRegistry, calling this again overwrites entries with the same
        // identifiers rather than duplicating them, since both of its maps are keyed by ID.
        RegisterCategories(registry);
        RegisterBasic(registry, "string", VarType.String, "字符串", sortOrder: 0);
        RegisterBasic(registry, "bool", VarType.Bool, "布尔", sortOrder: 10);
        RegisterBasic(registry, "int", VarType.Int, "整数", sortOrder: 20);
        RegisterBasic(registry, "long", VarType.Long, "长整数", sortOrder: 30);
        RegisterBasic(registry, "double", VarType.Double, "浮点数", sortOrder: 40);

        RegisterVision(registry, "image", VarType.Image, "图像", sortOrder: 100);
        RegisterVision(registry, "region", VarType.Region, "区域", sortOrder: 110);
        RegisterVision(registry, "visionPoint", VarType.VisionPoint, "点", sortOrder: 120);
        RegisterVision(registry, "visionRect", VarType.VisionRect, "矩形", sortOrder: 130);
        RegisterVision(registry, "visionCircle", VarType.VisionCircle, "圆", sortOrder: 140);
        RegisterVision(registry, "visionRotatedRect", VarType.VisionRotatedRect, "旋转矩形", sortOrder: 150);
        RegisterVision(registry, "matchResult", VarType.MatchResult, "匹配结果", sortOrder: 160);
        RegisterVision(registry, "multiMatchResult", VarType.MultiMatchResult, "多目标匹配", sortOrder: 170);
        RegisterVision(registry, "lineResult", VarType.LineResult, "直线结果", sortOrder: 180);
        RegisterVision(registry, "circleResult", VarType.CircleResult, "圆测量结果", sortOrder: 190);
        RegisterVision(registry, "ellipseResult", VarType.EllipseResult, "椭圆结果", sortOrder: 200);
        RegisterVision(registry, "distanceResult", VarType.DistanceResult, "距离结果", sortOrder: 210);
        RegisterVision(registry, "ocrResult", VarType.OcrResult, "OCR 结果", sortOrder: 220);
        RegisterVision(registry, "barcodeResult", VarType.BarcodeResult, "条码结果", sortOrder: 230);
        RegisterVision(registry, "multiBarcodeResult", VarType.MultiBarcodeResult, "多条码结果", sortOrder: 240);
    }

    private static void RegisterCategories(IVariableTypeRegistry registry)
    {
        registry.RegisterCategory(new VariableTypeCategoryInfo
        {
            CategoryId = "Basic",
            DisplayName = "基本数据",
            SortOrder = 0
        });
        registry.RegisterCategory(new VariableTypeCategoryInfo
        {
            CategoryId = "Vision",
            DisplayName = "视觉",
            SortOrder = 10
        });
        // Motion and FlowControl receive no types here. VariableTypeRegistry.GetCategories still
        // lists them, but GetTypeItemsByCategory returns nothing for them until types are
        // registered under those IDs.
        registry.RegisterCategory(new VariableTypeCategoryInfo
        {
            CategoryId = "Motion",
            DisplayName = "运控",
            SortOrder = 20
        });
        registry.RegisterCategory(new VariableTypeCategoryInfo
        {
            CategoryId = "FlowControl",
            DisplayName = "流程控制",
            SortOrder = 30
        });
        // Other, at SortOrder 100, is also the category VariableTypeRegistry assigns to
        // descriptors registered with a blank Category.
        registry.RegisterCategory(new VariableTypeCategoryInfo
        {
            CategoryId = "Other",
            DisplayName = "其它",
            SortOrder = 100
        });
    }

    /// <summary>
    /// RegisterBasic and RegisterVision differ only in the Category they write. TypeId is the
    /// lookup key, and VarType is what lets the registry map an enum value back to this ID.
    /// </summary>
    private static void RegisterBasic(
        IVariableTypeRegistry registry,
        string typeId,
        VarType varType,
        string displayName,
        int sortOrder)
    {
        registry.Register(new VariableTypeDescriptor
        {
            TypeId = typeId,
            VarType = varType,
            DisplayName = displayName,
            Category = "Basic",
            SortOrder = sortOrder,
            OwnerPluginId = CoreOwner
        });
    }

    private static void RegisterVision(
        IVariableTypeRegistry registry,
        string typeId,
        VarType varType,
        string displayName,
        int sortOrder)
    {
        registry.Register(new VariableTypeDescriptor
        {
            TypeId = typeId,
            VarType = varType,
            DisplayName = displayName,
            Category = "Vision",
            SortOrder = sortOrder,
            OwnerPluginId = CoreOwner
        });
    }
}
