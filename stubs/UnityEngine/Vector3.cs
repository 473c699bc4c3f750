// Stand-in for UnityEngine's value math: Vector3, Quaternion, Plane, Bounds, Color and GeometryUtility's
// frustum planes. Layouts match Unity's, since game fields holding them are read natively.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public partial struct Vector3
{
    public float x, y, z;

    public Vector3(float x, float y, float z)
    {
        this.x = x;
        this.y = y;
        this.z = z;
    }

    public static Vector3 zero => default;

    public float sqrMagnitude => x * x + y * y + z * z;

    public float magnitude => MathF.Sqrt(sqrMagnitude);

    /// <summary>
    /// A zero vector divides by zero here and gives NaN components; Unity's normalized returns the
    /// zero vector for very small magnitudes.
    /// </summary>
    public Vector3 normalized => this / magnitude;

    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);

    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);

    public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);

    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);

    public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);

    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

    public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;

    public override string ToString() => $"({x:F1}, {y:F1}, {z:F1})";
}

public partial struct Quaternion
{
    public float x, y, z, w;

    public Quaternion(float x, float y, float z, float w)
    {
        this.x = x;
        this.y = y;
        this.z = z;
        this.w = w;
    }

    public static Quaternion identity => new(0, 0, 0, 1);

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        // v + 2w(u x v) + 2u x (u x v), u being the vector part.
        var u = new Vector3(q.x, q.y, q.z);
        var t = Vector3.Cross(u, v) * 2f;
        return v + t * q.w + Vector3.Cross(u, t);
    }
}

public partial struct Plane
{
    private Vector3 m_Normal;
    private float m_Distance;

    public Plane(Vector3 inNormal, Vector3 inPoint)
    {
        m_Normal = inNormal.normalized;
        m_Distance = -Vector3.Dot(m_Normal, inPoint);
    }

    public Vector3 normal { get => m_Normal; set => m_Normal = value; }

    public float distance { get => m_Distance; set => m_Distance = value; }

}

public partial struct Bounds
{
    private Vector3 m_Center;
    private Vector3 m_Extents;

    public Bounds(Vector3 center, Vector3 size)
    {
        m_Center = center;
        m_Extents = size * 0.5f;
    }

    public Vector3 center { get => m_Center; set => m_Center = value; }

}

public partial struct Color
{
    public float r, g, b, a;

    public Color(float r, float g, float b, float a = 1f)
    {
        this.r = r;
        this.g = g;
        this.b = b;
        this.a = a;
    }

    public static Color clear => new(0, 0, 0, 0);
}

public sealed partial class GeometryUtility : Il2CppSystem.Object
{
    public GeometryUtility(IntPtr pointer) : base(pointer) { }

    public GeometryUtility() { }

    /// <summary>Unity's order: left, right, bottom, top, near, far; normals point into the frustum.</summary>
    public static void CalculateFrustumPlanes(Camera camera, Il2CppStructArray<Plane> planes)
    {
        if (planes == null || planes.Length != 6) throw new ArgumentException("Planes array must be of length 6.", nameof(planes));
        // Planes come only from the transform, fieldOfView and aspect, so an orthographic camera
        // or a custom projection matrix is treated as plain perspective here; Unity's version
        // reads the camera's matrices.
        var t = camera.transform;
        var (p, q) = (t.position, t.rotation);
        var (right, up, forward) = (q * new Vector3(1, 0, 0), q * new Vector3(0, 1, 0), q * new Vector3(0, 0, 1));
        var tanV = MathF.Tan(camera.fieldOfView * MathF.PI / 360f);
        var tanH = tanV * camera.aspect;
        planes[0] = new Plane(right + forward * tanH, p);
        planes[1] = new Plane(-right + forward * tanH, p);
        planes[2] = new Plane(up + forward * tanV, p);
        planes[3] = new Plane(-up + forward * tanV, p);
        planes[4] = new Plane(forward, p + forward * camera.nearClipPlane);
        planes[5] = new Plane(-forward, p + forward * camera.farClipPlane);
    }
}
