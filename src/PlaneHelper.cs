/*
 * Builds the visible section planes: the polygon where a plane cuts the model's bounding box and
 * the double-sided mesh and collider drawn from it.
 */
using System.Collections.Generic;
using UnityEngine;

public static class PlaneHelper
{
    const float Epsilon = 1e-5f;

    /// <summary>
    /// The convex polygon where the plane cuts the box, ordered by angle about the plane normal
    /// around its centre. Empty when the plane misses the box.
    /// </summary>
    public static List<Vector3> IntersectPlaneWithBounds(Plane plane, Bounds bounds)
    {
        var points = new List<Vector3>();
        if (plane.normal.sqrMagnitude < Epsilon)
        {
            return points;
        }

        Vector3 min = bounds.min;
        Vector3 max = bounds.max;
        var corners = new Vector3[8];
        for (int i = 0; i < 8; i++)
        {
            corners[i] = new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z);
        }

        // Box edges join corners whose indices differ in one bit.
        for (int i = 0; i < 8; i++)
        {
            for (int bit = 1; bit < 8; bit <<= 1)
            {
                if ((i & bit) != 0)
                {
                    continue;
                }
                Vector3 a = corners[i];
                Vector3 b = corners[i | bit];
                float da = plane.GetDistanceToPoint(a);
                float db = plane.GetDistanceToPoint(b);
                if (Mathf.Abs(da) < Epsilon)
                {
                    AddDistinct(points, a);
                }
                if (Mathf.Abs(db) < Epsilon)
                {
                    AddDistinct(points, b);
                }
                if ((da < -Epsilon && db > Epsilon) || (da > Epsilon && db < -Epsilon))
                {
                    AddDistinct(points, a + (b - a) * (da / (da - db)));
                }
            }
        }

        if (points.Count > 2)
        {
            Vector3 centre = GetCentreOfPlanarPloygon(points);
            Vector3 u = (points[0] - centre).normalized;
            Vector3 v = Vector3.Cross(plane.normal, u);
            points.Sort((p, q) => Angle(p - centre, u, v).CompareTo(Angle(q - centre, u, v)));
        }
        return points;
    }

    static float Angle(Vector3 offset, Vector3 u, Vector3 v)
    {
        return Mathf.Atan2(Vector3.Dot(offset, v), Vector3.Dot(offset, u));
    }

    static void AddDistinct(List<Vector3> points, Vector3 point)
    {
        foreach (Vector3 p in points)
        {
            if ((p - point).sqrMagnitude < Epsilon * Epsilon)
            {
                return;
            }
        }
        points.Add(point);
    }

    public static Vector3 GetCentreOfPlanarPloygon(List<Vector3> points)
    {
        Vector3 sum = Vector3.zero;
        foreach (Vector3 point in points)
        {
            sum += point;
        }
        return points.Count > 0 ? sum / points.Count : sum;
    }

    /// <summary>
    /// Draws the plane where it cuts the bounds on gameObject (mesh, renderer and a collider on the
    /// Planes layer) and returns the folded polygon p0..pn-1, pn-2..p1 (its first (count + 2) / 2
    /// entries are the polygon), or the fewer than three points found when nothing can be drawn.
    /// </summary>
    public static List<Vector3> CreatePlaneObject(BasePlane viewerPlane, Bounds bounds, Material material, GameObject gameObject)
    {
        Plane plane = CrsConverter.NativePlaneToUnity(viewerPlane.plane);
        List<Vector3> polygon = IntersectPlaneWithBounds(plane, bounds);
        int n = polygon.Count;
        if (n < 3)
        {
            return polygon;
        }

        // Front and back faces each get their own vertices so each side has its own normal.
        var vertices = new Vector3[2 * n];
        var normals = new Vector3[2 * n];
        var triangles = new int[6 * (n - 2)];
        Vector3 localNormal = gameObject.transform.InverseTransformDirection(plane.normal);
        for (int i = 0; i < n; i++)
        {
            vertices[i] = vertices[n + i] = gameObject.transform.InverseTransformPoint(polygon[i]);
            normals[i] = localNormal;
            normals[n + i] = -localNormal;
        }
        for (int i = 1, t = 0; i < n - 1; i++, t += 6)
        {
            triangles[t] = 0;
            triangles[t + 1] = i;
            triangles[t + 2] = i + 1;
            triangles[t + 3] = n;
            triangles[t + 4] = n + i + 1;
            triangles[t + 5] = n + i;
        }

        var mesh = new Mesh();
        mesh.vertices = vertices;
        mesh.normals = normals;
        mesh.triangles = triangles;

        GetOrAdd<MeshFilter>(gameObject).mesh = mesh;
        GetOrAdd<MeshRenderer>(gameObject).material = material;
        GetOrAdd<MeshCollider>(gameObject).sharedMesh = mesh;
        gameObject.layer = LayerMask.NameToLayer("Planes");

        var folded = new List<Vector3>(polygon);
        for (int i = n - 2; i > 0; i--)
        {
            folded.Add(polygon[i]);
        }
        return folded;
    }

    static T GetOrAdd<T>(GameObject gameObject) where T : Component
    {
        T component = gameObject.GetComponent<T>();
        return component != null ? component : gameObject.AddComponent<T>();
    }
}
