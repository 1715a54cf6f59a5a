/*
 * Lists the value types of a variable, from basic scalars to vision data. Bool is value zero, so
 * an unset VarType reads as Bool.
 */
namespace BRAVANIA.Variable.Models;

/// <summary>
/// 变量值类型：基础类型与视觉类型。
/// </summary>
public enum VarType
{
    Bool,
    Int,
    Long,
    Double,
    String,
    Image,
    Region,
    VisionPoint,
    VisionRect,
    VisionCircle,
    VisionRotatedRect,
    MatchResult,
    MultiMatchResult,
    LineResult,
    CircleResult,
    EllipseResult,
    DistanceResult,
    OcrResult,
    BarcodeResult,
    MultiBarcodeResult,
}
