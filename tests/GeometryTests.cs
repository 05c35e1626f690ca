/*
 * Tests the plane and model geometry helpers. It covers cutting a box with a plane into an ordered
 * polygon, and building a plane's drawn and collidable object. It also covers ModelMaths' axis
 * swap, projection, snapping, bounding box and point visibility, the polygon triangulator, and
 * planes read back from JSON. Box is a 2-unit cube at the origin used by the plane tests.
 * Perimeter measures in the given order, so an exact expected perimeter shows that the points run
 * round the edge.
 */
using System.Collections.Generic;
using System.Linq;
using Assets.Plane;
using Assets.SurveyViewer.Controller;
using Newtonsoft.Json;
using UnityEngine;
using Xunit;

public class GeometryTests : SceneTest
{
    /// <summary>
    /// Spans -1 to 1 on every axis.
    /// </summary>
    static readonly Bounds Box = new Bounds(Vector3.zero, new Vector3(2f, 2f, 2f));

    // The length round the polygon in the order given (shortest when in order).
    static float Perimeter(List<Vector3> polygon) =>
        polygon.Select((p, i) => (polygon[(i + 1) % polygon.Count] - p).magnitude).Sum();

    [Fact]
    public void APlaneCutsABoxInAnOrderedPolygon()
    {
        var slant = new Plane(new Vector3(1f, 1f, 1f).normalized, Vector3.zero);
        // The plane through the centre with normal (1, 1, 1) cuts the cube in a regular hexagon
        // through six edge midpoints. Each side is √2, so in order the perimeter is 6√2.
        List<Vector3> hexagon = PlaneHelper.IntersectPlaneWithBounds(slant, Box);
        Assert.Equal(6, hexagon.Count);
        Assert.Equal(6f * Mathf.Sqrt(2f), Perimeter(hexagon), 3);
        Assert.All(hexagon, p => Assert.Equal(0f, slant.GetDistanceToPoint(p), 4));

        // Corners on the plane count once each.
        List<Vector3> diagonal = PlaneHelper.IntersectPlaneWithBounds(new Plane(new Vector3(1f, 0f, -1f).normalized, Vector3.zero), Box);
        // The plane x = z holds the corners (1, ±1, 1) and (-1, ±1, -1). Its sides are 2 along the
        // edges and 2√2 across the faces, so the perimeter is 4 + 4√2.
        Assert.Equal(4, diagonal.Count);
        Assert.Equal(4f + 4f * Mathf.Sqrt(2f), Perimeter(diagonal), 3);

        // A plane at y = 5 misses the box, which gives an empty list.
        Assert.Empty(PlaneHelper.IntersectPlaneWithBounds(new Plane(Vector3.up, new Vector3(0f, 5f, 0f)), Box));
    }

    [Fact]
    public void APlaneObjectIsDrawnWhereThePlaneCutsTheModel()
    {
        // A bare CRS leaves only the axis swap between model and Unity space.
        ViewerModel.Instance.CurrentCrs = new Crs();
        var go = new GameObject("Plane");
        go.transform.position = new Vector3(3f, 0f, 0f);
        // Model z = 0.5 is Unity y = 0.5.
        var plane = new BasePlane { plane = new Plane(Vector3.forward, new Vector3(0f, 0f, 0.5f)) };
        // The points come back as two triangles sharing an edge. The third and fifth points
        // repeat, as do the second and sixth, and the first four make the 2 by 2 square, so the
        // perimeter is 8.
        List<Vector3> folded = PlaneHelper.CreatePlaneObject(plane, Box, new Material(Shader.Find("Standard")), go);

        Assert.Equal(6, folded.Count);
        Assert.Equal(folded[2], folded[4]);
        Assert.Equal(folded[1], folded[5]);
        Assert.Equal(8f, Perimeter(folded.Take(4).ToList()), 3);
        Assert.All(folded, p => Assert.Equal(0.5f, p.y, 4));
        // The object is expected on the Planes layer, with a collider that a downward ray hits at
        // the plane's height.
        Assert.Equal(LayerMask.NameToLayer("Planes"), go.layer);
        Assert.True(Physics.Raycast(new Vector3(0.5f, 5f, -0.5f), Vector3.down, out RaycastHit hit));
        Assert.Equal(0.5f, hit.point.y, 4);

        var missed = new GameObject("Missed");
        // The plane at model z = 5 misses the box. Then nothing is returned and no MeshCollider is
        // added, even with a null material.
        Assert.Empty(PlaneHelper.CreatePlaneObject(new BasePlane { plane = new Plane(Vector3.forward, new Vector3(0f, 0f, 5f)) }, Box, null, missed));
        Assert.Null(missed.GetComponent<MeshCollider>());
    }

    [Fact]
    public void ModelMathsSwapsAxesAndSnaps()
    {
        // Model y and z swap places in Unity space, and back.
        Assert.Equal(new Vector3(1f, 3f, 2f), ModelMaths.ModelToUnityPosition(new Vector3(1f, 2f, 3f)));
        Assert.Equal(new Vector3(1f, 2f, 3f), ModelMaths.UnityToModelPosition(new Vector3(1f, 3f, 2f)));

        Vector3 a = Vector3.zero, b = new Vector3(10f, 0f, 0f);
        // Points project onto the segment and are clamped to its ends: (4, 3, -1) lands at (4, 0,
        // 0), and (12, 1, 0) lands past b, so b. A zero-length segment returns its one point.
        Near(new Vector3(4f, 0f, 0f), ModelMaths.ClosestPointOnLine(a, b, new Vector3(4f, 3f, -1f)));
        Near(b, ModelMaths.ClosestPointOnLine(a, b, new Vector3(12f, 1f, 0f)));
        Near(a, ModelMaths.ClosestPointOnLine(a, a, new Vector3(12f, 1f, 0f)));

        // Each angle snaps to the nearest multiple of 90: 44 to 0, 46 to 90, -136 to -180.
        Near(new Vector3(0f, 90f, -180f), ModelMaths.SnapEulers(new Vector3(44f, 46f, -136f)));
    }

    [Fact]
    public void TheBoundingBoxHoldsTheModelAndItsChildren()
    {
        var model = GameObject.CreatePrimitive(PrimitiveType.Cube);
        model.transform.position = new Vector3(10f, 0f, 0f);
        var part = GameObject.CreatePrimitive(PrimitiveType.Cube);
        part.transform.SetParent(model.transform, false);
        part.transform.localPosition = new Vector3(2f, 1f, 0f);

        // The unit cubes span x 9.5 to 10.5 and 11.5 to 12.5, and y -0.5 to 1.5 together. That
        // gives size (3, 2, 1) and centre (11, 0.5, 0).
        Bounds bounds = ModelMaths.GetBoundingBox(model);
        Near(new Vector3(11f, 0.5f, 0f), bounds.center);
        Near(new Vector3(3f, 2f, 1f), bounds.size);
    }

    [Fact]
    public void APointIsShownUnlessTheModelHidesIt()
    {
        ViewerModel.Instance.CurrentCrs = new Crs();
        var camera = new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
        camera.transform.position = new Vector3(0f, 0f, -10f);
        var viewer = new GameObject("Viewer").AddComponent<ViewerController>();
        viewer.planeController = viewer.gameObject.AddComponent<PlaneController>();
        // The camera at z = -10 faces +z towards a unit cube at the origin on the Models layer.
        GameObject.CreatePrimitive(PrimitiveType.Cube).layer = LayerMask.NameToLayer("Models");

        // The test expects a point behind the cube to be hidden and one between camera and cube to
        // be shown. A point behind the camera is not shown.
        Assert.False(ModelMaths.UnityShowPoint(new Vector3(0f, 0f, 5f), viewer));
        Assert.True(ModelMaths.UnityShowPoint(new Vector3(0f, 0f, -5f), viewer));
        Assert.False(ModelMaths.UnityShowPoint(new Vector3(0f, 0f, -20f), viewer));

        // A clipping plane that cuts the whole model away (model y < 2) no longer hides the point.
        viewer.planeController.planes.Add(new BasePlane { plane = new Plane(Vector3.down, 2f), isClipping = true });
        Assert.True(ModelMaths.UnityShowPoint(new Vector3(0f, 0f, 5f), viewer));
    }

    [Fact]
    public void TheTriangulatorFillsConcavePolygonsEitherWayRound()
    {
        var ell = new[] { new Vector2(0f, 0f), new Vector2(2f, 0f), new Vector2(2f, 1f), new Vector2(1f, 1f), new Vector2(1f, 2f), new Vector2(0f, 2f) };
        foreach (var points in new[] { ell, ell.Reverse().ToArray() })
        {
            // Four triangles, all the same way round, whose areas add up to the L's.
            int[] t = new Triangulator(points).Triangulate();
            // An L of six vertices gives six minus two, so four triangles, or 12 indices.
            Assert.Equal(12, t.Length);
            // Each triangle's signed area is half the z of the cross product of two of its edges.
            var areas = Enumerable.Range(0, 4).Select(i => Vector3.Cross(points[t[3 * i + 1]] - points[t[3 * i]], points[t[3 * i + 2]] - points[t[3 * i]]).z / 2f).ToList();
            Assert.True(areas.All(x => x > 0f) || areas.All(x => x < 0f));
            Assert.Equal(3f, Mathf.Abs(areas.Sum()), 4);
        }
        // Two points make no triangle.
        Assert.Empty(new Triangulator(ell.Take(2).ToArray()).Triangulate());
    }

    [Fact]
    public void SavedPlanesAreReadBackAsTheirOwnKinds()
    {
        // planeType may be a number or a name in any letter case, and 1 is read as
        // ThreePointPlane.
        var planes = JsonConvert.DeserializeObject<PlaneList>(@"[
            { 'planeType': 1, 'normal': { 'x': 0, 'y': 0, 'z': 1 }, 'distance': -2, 'isClipping': true, 'planePoints': [ { 'x': 1, 'y': 0, 'z': 2 } ] },
            { 'planeType': 'normalplanevertical', 'normal': { 'x': 1, 'y': 0, 'z': 0 }, 'distance': 0.5, 'normalPoint': { 'x': 1, 'y': 2, 'z': 3 } },
            { 'planeType': 'ManualPlane', 'normal': { 'x': 0, 'y': 1, 'z': 0 }, 'distance': 0, 'isClippingFlipped': true } ]");
        Assert.IsType<ThreePointPlane>(planes[0]);
        // Normal (0, 0, 1) with distance -2 puts (0, 0, 4) at 4 - 2 = 2.
        Assert.Equal(2f, planes[0].plane.GetDistanceToPoint(new Vector3(0f, 0f, 4f)), 4);
        Assert.True(planes[0].isClipping);
        Near(new Vector3(1f, 0f, 2f), Assert.Single(planes[0].planePoints));
        Near(new Vector3(1f, 2f, 3f), Assert.IsType<NormalPlaneVertical>(planes[1]).normalPoint);
        Assert.Equal(PlaneController.PlaneType.ManualPlane, Assert.IsType<ManualPlane>(planes[2]).planeType);

        // As PlaneController saves and loads them.
        var loaded = JsonConvert.DeserializeObject<PlaneList>(JsonConvert.SerializeObject(planes));
        Assert.Equal(planes.Select(p => p.GetType()), loaded.Select(p => p.GetType()));
        Assert.True(loaded[2].isClippingFlipped);
        Assert.Equal(0.5f, loaded[1].distance);
    }
}
