using Inventor;

namespace GalnoNia.Services.Steel;

/// <summary>
/// The outward normal and a root point of a flat face.
/// </summary>
public static class FaceGeometry
{
    public static bool TryOutward(Face face, out V3 normal, out V3 root)
    {
        normal = default;
        root = default;
        if (face is null)
        {
            return false;
        }

        try
        {
            // Only planes have one normal; any other surface gives false with zeroed outputs.
            if (face.SurfaceType != SurfaceTypeEnum.kPlaneSurface || face.Geometry is not Plane plane)
            {
                return false;
            }

            normal = V3.From(plane.Normal).Normalized();
            root = V3.From(plane.RootPoint);

            // A reversed face's own normal points into its solid, not out of it.
            if (face.IsParamReversed)
            {
                normal = -normal;
            }

            // A degenerate normal gives false, so callers never receive a zero vector.
            return normal.Length > 0.5;
        }
        catch
        {
            return false;
        }
    }
}
