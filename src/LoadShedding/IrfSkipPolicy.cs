namespace ForgePerformance.LoadShedding;

/// <summary>The certainty tests for IRF's off-screen skip.</summary>
internal static class IrfSkipPolicy
{
    internal const float EdgeMargin = 1f;
    /// <summary>Extra margin per metre of distance from the camera.</summary>
    internal const float AngularGuard = 0.2f;
    internal const int PlaneCount = 6;

    /// <summary>The acceptance tests over raw fields. <paramref name="planes"/> holds the camera
    /// frustum planes in Plane x/y/z/d order; acceptance needs the sphere center outside ANY plane
    /// by more than the extents projected onto the normal plus the edge and angular margins.
    /// <paramref name="hasEnemyRoot"/> rejects the entity outright.</summary>
    internal static bool CanSkip(bool dynamicTransforms, bool hasEnemyRoot, bool updatedOnce,
        bool fixedBounds, ReadOnlySpan<float> planes,
        float cameraX, float cameraY, float cameraZ,
        float centerX, float centerY, float centerZ,
        float extentX, float extentY, float extentZ)
    {
        // The non-short-circuit | gives the same result here, since both operands are plain bools.
        if (dynamicTransforms | hasEnemyRoot || !updatedOnce || !fixedBounds) return false;
        if (planes.Length != 24) return false;
        if (!IsFinite(centerX) || !IsFinite(centerY) || !IsFinite(centerZ)
            || !IsFinite(extentX) || !IsFinite(extentY) || !IsFinite(extentZ)) return false;
        if (extentX < 0f || extentY < 0f || extentZ < 0f) return false;
        // Bounds with zero extent on every axis are never skipped.
        if (extentX == 0f && extentY == 0f && extentZ == 0f) return false; // degenerate bounds

        float vx = centerX - cameraX, vy = centerY - cameraY, vz = centerZ - cameraZ;
        // Example: a center 50 away gets a margin of 1 + 0.2 * 50 = 11.
        var margin = EdgeMargin + AngularGuard * MathF.Sqrt(vx * vx + vy * vy + vz * vz);
        for (var i = 0; i < PlaneCount; ++i)
        {
            var nx = planes[i * 4];
            var ny = planes[i * 4 + 1];
            var nz = planes[i * 4 + 2];
            var distance = planes[i * 4 + 3];
            // This is the half-size of the box measured along the plane normal.
            var projected = extentX * MathF.Abs(nx)
                          + extentY * MathF.Abs(ny)
                          + extentZ * MathF.Abs(nz);
            // Frustum plane normals point inward, so a negative sum means fully outside that
            // plane. Example: signed distance -20, projected 3 and margin 11 sum to -6, so the
            // entity is skipped.
            if (nx * centerX + ny * centerY + nz * centerZ + distance + projected + margin < 0f)
                return true; // center more than extents + margins outside this plane
        }
        // Anything inside or straddling every plane is kept.
        return false;
    }

    private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
}
