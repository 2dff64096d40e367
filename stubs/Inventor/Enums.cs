// Stand-in for Inventor's enumerations (Inventor cannot run here): the values src/ names, each with its own number.
namespace Inventor;

public enum BooleanTypeEnum
{
    kBooleanTypeUnion = 101,
    kBooleanTypeDifference = 102,
    kBooleanTypeIntersect = 103
}

public enum CommandTypesEnum
{
    kEditMaskCmdType = 201
}

public enum ContentMemberRefreshEnum
{
    kRefreshOutOfDateParts = 301
}

// Circles and arcs are not named by src/; they let the B-rep tell its circular edges from straight ones.
public enum CurveTypeEnum
{
    kLineSegmentCurve = 401,
    kCircleCurve = 402,
    kCircularArcCurve = 403
}

public enum DocumentTypeEnum
{
    kPartDocumentObject = 501,
    kAssemblyDocumentObject = 502
}

public enum DraftingStandardEnum
{
    kDefault_DraftingStandard = 601
}

public enum PartFeatureExtentDirectionEnum
{
    kPositiveExtentDirection = 701,
    kNegativeExtentDirection = 702,
    kSymmetricExtentDirection = 703
}

public enum PartFeatureOperationEnum
{
    kNewBodyOperation = 801,
    kCutOperation = 802
}

// How a pick was made: in the graphics window, or (in the stand-in) from the main window's pick list.
public enum SelectionDeviceEnum
{
    kGraphicsWindowSelection = 901,
    kBrowserSelection = 902
}

public enum SelectionFilterEnum
{
    kPartFilter = 1001,
    kPartFaceFilter = 1002,
    kPartFacePlanarFilter = 1003,
    kPartEdgeFilter = 1004,
    kSketchCurveFilter = 1005,
    kSketchCurveLinearFilter = 1006,
    kSketchCircleFilter = 1007,
    kSketch3DCurveFilter = 1008,
    kSketch3DCurveLinearFilter = 1009
}

public enum SurfaceTypeEnum
{
    kPlaneSurface = 1101,
    kCylinderSurface = 1102
}

public enum SystemOfMeasureEnum
{
    kMetricSystemOfMeasure = 1201,
    kEnglishSystemOfMeasure = 1202
}

public enum ValueTypeEnum
{
    kDoubleType = 1301,
    kStringType = 1302
}
