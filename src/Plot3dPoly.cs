/*
 * Draws annotation shapes onto models by sampling points along each edge and dropping them onto
 * colliders on the "Models" layer along the shape's projection direction. DrawPolygon collects
 * those surface points through DrawLine and GetSurfacePoint, then builds either a filled mesh or a
 * LineRenderer from the "AnnotationLine" resource. The fill path flattens the points onto a plane,
 * triangulates them in 2D with Triangulator, reuses the same indices on the 3D points and can
 * subdivide triangles whose edges pass through the model. Each draw destroys and replaces the
 * shape's gameObject.
 */
using System.Collections.Generic;
using UnityEngine;

public class Plot3dPoly : MonoBehaviour
{
    public Material material;
    /// <summary>
    /// Lifetime passed to every debug drawing call in this class.
    /// </summary>
    private readonly int debugLineDuration = 240;
    public ViewerController viewerController;
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {

    }

    public void DrawPolygon(AnnotationShape shape, Annotation annotation)
    {
        List<Vector3> polyPoints = new List<Vector3>();
        // Only the first edge adds its start point; every edge adds its end point, so a vertex
        // shared by consecutive edges appears once.
        bool firstLine = true;
        for (int i = 0; i < shape.Points.Count; i++)
        {
            // final line to complete polygon
            if (i == shape.Points.Count - 1)
            {
                // An open, unfilled shape draws nothing here, because its last point was already
                // added as the end of the previous edge. The closing edge includes neither
                // endpoint, since both are already in the list.
                if (shape.IsClosed || shape.IsFilled)
                {
                    Vector3 pointFrom = ViewerModel.Instance.CurrentMeta.AnnotationCrsConversion.GetAnnotationUnityPosition(shape.Points[i], annotation);
                    Vector3 pointTo = ViewerModel.Instance.CurrentMeta.AnnotationCrsConversion.GetAnnotationUnityPosition(shape.Points[0], annotation);

                    // The projection direction is the same for every edge; it is converted from
                    // the native CRS and into Unity space on each pass.
                    Vector3 projectionDirection = ModelMaths.ModelToUnityPosition(CrsConverter.NativeToCurrentCrsVector(shape.ProjectionDirection, true));

                    List<Vector3> nextLine = DrawLine(pointFrom, pointTo, projectionDirection, false, false, shape.SegmentLength, shape.HoverDistance, shape.ProjectionDistance);
                    polyPoints.AddRange(nextLine);

                }
            }
            else
            {
                // standard line between points

                Vector3 pointFrom = ViewerModel.Instance.CurrentMeta.AnnotationCrsConversion.GetAnnotationUnityPosition(shape.Points[i], annotation);
                // i + 1 is always in range because the last index is handled by the branch above.
                Vector3 pointTo = ViewerModel.Instance.CurrentMeta.AnnotationCrsConversion.GetAnnotationUnityPosition(shape.Points[i + 1], annotation);

                Vector3 projectionDirection = ModelMaths.ModelToUnityPosition(CrsConverter.NativeToCurrentCrsVector(shape.ProjectionDirection, true));

                List<Vector3> nextLine = DrawLine(pointFrom, pointTo, projectionDirection, firstLine, true, shape.SegmentLength, shape.HoverDistance, shape.ProjectionDistance);
                polyPoints.AddRange(nextLine);
            }


            firstLine = false;
        }

        // polyPoints holds surface samples, not the shape's points; with fewer than three shape
        // points a filled shape falls back to a line.
        if (shape.IsFilled && shape.Points.Count >= 3)
        {
            if (shape.gameObject != null)
            {
                // Unity destroys the object at the end of the frame, so the reference is cleared
                // now to keep later code from touching it.
                Destroy(shape.gameObject);
                shape.gameObject = null;
            }

            // CreateNewMesh adds the mesh components; if flattening fails the new object stays
            // empty.
            shape.gameObject = new GameObject("AnnotationFilledPolygon");
            CreateNewMesh(shape, polyPoints, shape.HoverDistance);
        }
        else
        {
            if (shape.gameObject != null)
            {
                Destroy(shape.gameObject);
                shape.gameObject = null;
            }
            shape.gameObject = Instantiate(Resources.Load("AnnotationLine")) as GameObject;
            LineRenderer lr = shape.gameObject.GetComponent<LineRenderer>();
            lr.enabled = true;
            lr.widthMultiplier = shape.LineThickness;
            lr.startColor = shape.Colour;
            lr.endColor = shape.Colour;
            lr.positionCount = polyPoints.Count;
            // For closed shapes the renderer joins the last sample back to the first, finishing
            // the closing edge.
            lr.loop = shape.IsClosed;
            lr.SetPositions(polyPoints.ToArray());
        }
    }

    /// <summary>
    /// v2Points lines up one-to-one with polyPoints, so the 2D triangle indices can be applied
    /// directly to the 3D surface points as mesh vertices.
    /// </summary>
    private void CreateNewMesh(AnnotationShape shape, List<Vector3> polyPoints, float hoverDistance)
    {
        Vector3 projectionDirection = ModelMaths.ModelToUnityPosition(CrsConverter.NativeToCurrentCrsVector(shape.ProjectionDirection, true));
        List<Vector2> v2Points;
        bool flatResult = Flatten(polyPoints, out v2Points, projectionDirection);

        if (flatResult)
        {
            Triangulator tr = new Triangulator(v2Points.ToArray());
            int[] indices = tr.Triangulate();



            // A copy, so surface fitting can append vertices without altering the caller's list.
            List<Vector3> modifiedMesh = new List<Vector3>(polyPoints);

            MeshFilter msh = shape.gameObject.GetComponent<MeshFilter>();
            if (msh == null)
            {
                msh = shape.gameObject.AddComponent(typeof(MeshFilter)) as MeshFilter;
            }
            MeshRenderer mshr = shape.gameObject.GetComponent<MeshRenderer>();
            if (mshr == null)
            {
                mshr = shape.gameObject.AddComponent(typeof(MeshRenderer)) as MeshRenderer;
            }

            mshr.enabled = true;
            // Clearing before assigning keeps old triangles from pointing at vertices the new
            // array may not have.
            msh.mesh.Clear();
            List<int> newIndices = new List<int>(indices);
            // Drops trailing indices that do not make a whole triangle, e.g. 8 indices become 6.
            if (indices.Length % 3 != 0)
            {
                newIndices.RemoveRange(indices.Length - indices.Length % 3, indices.Length % 3);
            }

            if (shape.FitToSurface)
            {
                FitMeshToSurface(ref modifiedMesh, ref newIndices, projectionDirection, shape.HoverDistance, shape.MaxExtraTriangles, shape.ProjectionDistance);
            }

            msh.mesh.vertices = modifiedMesh.ToArray();

            msh.mesh.triangles = newIndices.ToArray();

            // The colour array must have one entry per vertex, including any vertices surface
            // fitting added.
            List<Color> meshColours = new List<Color>();
            foreach (Vector3 meshPoint in modifiedMesh)
            {
                meshColours.Add(shape.Colour);
            }
            msh.mesh.colors = meshColours.ToArray();

            mshr.material = material;
            msh.mesh.RecalculateBounds();
            msh.mesh.RecalculateNormals();
        }
    }

    /// <summary>
    /// Splits triangles whose edges cut through the model: the edge midpoint is projected onto the
    /// surface and becomes a new vertex. The triangle and its neighbour across that edge are each
    /// replaced by two. Replaced triangles are marked with -1 and removed at the end. size grows
    /// with each append, so new triangles are revisited and can split again, up to
    /// maxExtraTriangles splits.
    /// </summary>
    private void FitMeshToSurface(ref List<Vector3> vertices, ref List<int> triangles, Vector3 projectionDirection, float hoverDistance, int maxExtraTriangles, float ProjectionDistance)
    {
        int newTriangles = 0;
        int size = triangles.Count;
        for (int i = 0; i < size; i += 3)
        {
            // Counts split operations, not triangles; a limit of 0 disables fitting.
            if (newTriangles >= maxExtraTriangles)
            {
                break;
            }

            // Skips triangles already replaced here or by AdjustAdjacentTriangle.
            if (triangles[i] == -1)
            {
                continue;
            }

            for (int j = 0; j < 3; j++)
            {
                int from = i + j;
                // Edge j runs from corner j to corner j+1, and cross is the opposite corner; for j
                // = 2 that is from = i+2, to = i, cross = i+1.
                int to = ((j + 1) % 3) + i;
                int cross = ((j + 2) % 3) + i;

                Vector3 startPoint = vertices[triangles[from]];
                Vector3 endPoint = vertices[triangles[to]];
                // The cast is limited to the edge length, so only geometry strictly between the
                // two endpoints counts.
                Ray ray = new Ray(startPoint, endPoint - startPoint);
                int mask = LayerMask.GetMask("Models");
                if (Physics.Raycast(ray, out RaycastHit hit, Vector3.Distance(startPoint, endPoint), mask))
                {

                    // If the midpoint cannot be projected, this edge is left whole and the next
                    // edge is tried.
                    if (GetSurfacePoint(Vector3.Lerp(startPoint, endPoint, 0.5f), projectionDirection, out Vector3 pierced, ProjectionDistance, hoverDistance))
                    {
                        vertices.Add(pierced);
                        int pierceVertex = vertices.Count - 1;

                        // A neighbour with the same winding runs the shared edge in reverse, hence
                        // to-then-from. This must run before the current triangle is marked,
                        // because marking overwrites the indices read on this line and below.
                        int[] adjustedTriangles = AdjustAdjacentTriangle(ref triangles, i, pierceVertex, new int[] { triangles[to], triangles[from] });
                        if (adjustedTriangles != null)
                        {
                            triangles.AddRange(adjustedTriangles);
                            size +=6;
                            
                        }



                        // Two halves that keep the original winding: (from, mid, cross) and (mid,
                        // to, cross).
                        int[] newSubTriangle = new int[] { triangles[from], pierceVertex, triangles[cross], pierceVertex, triangles[to], triangles[cross] };
                        
                        triangles.AddRange(newSubTriangle);
                        size += 6;
                        for (int k = i; k < i + 3; k++)
                        {
                            triangles[k] = -1;
                        }
                        newTriangles++;
                        // Only one edge is split per triangle per pass; the appended halves are
                        // checked again later in the loop.
                        break;

                    }

                }

            }


        }

        triangles.RemoveAll(x => x == -1);
    }
    /// <summary>
    /// Finds the first other triangle that contains the edge in the given order. It marks that
    /// triangle with -1 and returns its two replacement halves, or null when no triangle shares the
    /// edge. Marked triangles never match because vertex indices are not negative.
    /// </summary>
    private int[] AdjustAdjacentTriangle(ref List<int> triangles, int currentTriangle, int newVertex, int[] sharedVertices)
    {
        for (int i = 0; i < triangles.Count; i += 3)
        {
            if (i != currentTriangle)
            {
                for (int j = 0; j < 3; j++)
                {
                    int from = i + j;
                    int to = ((j + 1) % 3) + i;
                    int cross = ((j + 2) % 3) + i;

                    if (triangles[from] == sharedVertices[0] && triangles[to] == sharedVertices[1])
                    {
                        int[] adjustedTriangles = new int[] { triangles[from], newVertex, triangles[cross], newVertex, triangles[to], triangles[cross] };

                        for (int k = i; k < i + 3; k++)
                        {
                            triangles[k] = -1;
                        }
                        return adjustedTriangles;
                    }
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Projects each vertex onto the surface. Misses are filled by interpolating between the
    /// nearest hits on either side, wrapping around the ring. Returns null when no vertex hits. For
    /// hits A and D with two misses between them, diff is 1/3, so the gaps become Lerp(A, D, 1/3)
    /// and Lerp(A, D, 2/3).
    /// </summary>
    private List<Vector3> ReprojectPolygon(List<Vector3> verticesPlane, Vector3 direction, float hoverDistance, float ProjectionDistance)
    {
        List<Vector3> newPoints = new List<Vector3>();

        List<int> needsFix = new List<int>();
        bool includesNull = false;

        for (int i = 0; i < verticesPlane.Count; i++)
        {

            if (GetSurfacePoint(verticesPlane[i], direction, out Vector3 point, ProjectionDistance, hoverDistance))
            {
                newPoints.Add(point);
            }
            else
            {
                // negativeInfinity marks a miss and is detected later by its x component.
                newPoints.Add(Vector3.negativeInfinity);
                needsFix.Add(i);
                includesNull = true;

            }
        }

        if (includesNull)
        {
            int firstOkayPoint = -1;
            for (int i = 0; i < newPoints.Count; i++)
            {
                if (newPoints[i].x != float.NegativeInfinity)
                {
                    firstOkayPoint = i;
                    break;
                }
            }

            if (firstOkayPoint == -1)
            {
                return null;
            }

            // The walk starts at a known hit, so every run of misses has a valid hit before it.
            int currentPoint = firstOkayPoint;
            bool idling = false;
            int missingStart = -1;
            int missingCount = -1;
            bool first = true;
            while (true)
            {
                if (newPoints[currentPoint].x == float.NegativeInfinity)
                {
                    if (!idling)
                    {
                        missingStart = currentPoint;
                        idling = true;
                        missingCount = 1;
                    }
                    else
                    {
                        missingCount++;
                    }
                }
                else
                {
                    if (idling)
                    {

                        // A gap that begins at index 0 is preceded by the last index.
                        int startBase = missingStart - 1;
                        if (startBase < 0)
                        {
                            startBase = newPoints.Count - 1;
                        }

                        for (int j = 0; j < missingCount; j++)
                        {
                            float diff = 1f / (1f + missingCount);
                            int missingIndex = (missingStart + j) % newPoints.Count;
                            newPoints[missingIndex] = Vector3.Lerp(newPoints[startBase], newPoints[currentPoint], (j + 1) * diff);
                            DebugExtension.DebugPoint(newPoints[missingIndex], Color.magenta, 0.2f, debugLineDuration, false);
                        }
                        idling = false;
                    }

                }

                currentPoint++;
                if (currentPoint == newPoints.Count)
                {
                    currentPoint = 0;
                }
                // Stops after revisiting firstOkayPoint, so a gap that wraps past the end is
                // closed by that hit.
                if (!first && currentPoint == firstOkayPoint + 1)
                {
                    break;
                }
                // When firstOkayPoint is the last index, the +1 check above can never match
                // because the index wraps to 0, so this case ends the walk there instead.
                if (!first && firstOkayPoint == newPoints.Count - 1 && currentPoint == 0)
                {
                    break;
                }
                first = false;
            }
        }

        return newPoints;
    }

    /// <summary>
    /// Maps the points to 2D: they are projected onto a plane through the first point with
    /// projectionDirection as its normal, then given coordinates with the first point at (0, 0) and
    /// the x axis along the first-to-second direction. Returns false with an empty list for fewer
    /// than three points.
    /// </summary>
    private bool Flatten(List<Vector3> polyPoints, out List<Vector2> v2Points, Vector3 projectionDirection)
    {
        v2Points = new List<Vector2>();
        if (polyPoints.Count < 3)
        {
            return false;
        }

        Plane polyPlane = new Plane(projectionDirection, polyPoints[0]);

        List<Vector3> rPoints = new List<Vector3>();

        foreach (Vector3 pp in polyPoints)
        {
            Ray ray = new Ray(pp, projectionDirection);
            DebugExtension.DebugArrow(pp, projectionDirection, debugLineDuration, false);
            // The ray runs along the plane normal, so it is never parallel. For points on the far
            // side, Unity returns false but sets a negative distance, which still lands on the
            // plane, so the result is ignored.
            polyPlane.Raycast(ray, out float rayEnd);
            rPoints.Add(ray.GetPoint(rayEnd));
            DebugExtension.DebugPoint(ray.GetPoint(rayEnd), Color.cyan, 0.1f, debugLineDuration, false);
        }

        for (int i = 1; i < rPoints.Count; i++)
        {
            Debug.DrawLine(rPoints[i - 1], rPoints[i], Color.cyan, debugLineDuration);
        }

        v2Points.Add(new Vector2(0, 0));
        v2Points.Add(new Vector2(Vector3.Distance(rPoints[0], rPoints[1]), 0));

        Vector3 pPoint = rPoints[0];
        Vector3 pDirection = Vector3.Normalize(rPoints[1] - pPoint);
        // Lies in the plane at right angles to the first edge, giving the second axis.
        Vector3 perpDirection = Vector3.Cross(pDirection, polyPlane.normal);

        Plane perpPlane = new Plane(perpDirection, pPoint);
        Plane yAxis = new Plane(pDirection, pPoint);



        for (int i = 2; i < rPoints.Count; i++)
        {
            Vector3 xPoint = perpPlane.ClosestPointOnPlane(rPoints[i]);
            DebugExtension.DebugPoint(xPoint, Color.red, 0.1f, debugLineDuration, false);
            float nextX = Vector3.Magnitude(rPoints[i] - xPoint);
            // GetSide is true on the normal's side; negating gives a signed coordinate.
            if (!perpPlane.GetSide(rPoints[i]))
            {
                nextX = -nextX;
            }

            Vector3 yPoint = yAxis.ClosestPointOnPlane(rPoints[i]);
            DebugExtension.DebugPoint(yPoint, Color.green, 0.1f, debugLineDuration, false);
            float nextY = Vector3.Magnitude(rPoints[i] - yPoint);

            if (!yAxis.GetSide(rPoints[i]))
            {
                nextY = -nextY;
            }

            // nextY is the distance from the plane whose normal is the first-edge direction, i.e.
            // the coordinate along that edge, so it goes first. A point 3 units along the edge and
            // 2 across yields (3, 2).
            v2Points.Add(new Vector2(nextY, nextX));


        }

        return true;
    }

    /// <summary>
    /// Each 2D point becomes xRay.origin plus x along xRay plus (yRay's point at distance y minus
    /// xRay.origin). When both rays share an origin, this is origin + x·xDir + y·yDir.
    /// </summary>
    private List<Vector3> PlaneToWorldSpace(List<Vector2> v2Points, Ray xRay, Ray yRay)
    {
        List<Vector3> v3Points = new List<Vector3>();

        foreach (Vector2 v2P in v2Points)
        {
            Vector3 xPoint = xRay.GetPoint(v2P.x) - xRay.origin;

            Vector3 yPoint = yRay.GetPoint(v2P.y) - xRay.origin;

            v3Points.Add(xPoint + yPoint + xRay.origin);
        }

        return v3Points;
    }

    private void AddTriangles(List<Vector3> nextLine, ref List<Vector3> vertices, ref List<int> triangles, ref int currentLineStartVertex, ref int currentLineEndVertex)
    {
        int nextLineStartVertex = vertices.Count;

        int nextLineCurVert = nextLineStartVertex;

        foreach (Vector3 dPoint in nextLine)
        {
            vertices.Add(dPoint);
        }

        int nextLineEndVertex = vertices.Count - 1;

        int currentLineCurVert = currentLineStartVertex;

        while (true)
        {

            if (nextLineCurVert < nextLineEndVertex)
            {
                triangles.Add(currentLineCurVert);
                triangles.Add(nextLineCurVert);
                triangles.Add(nextLineCurVert + 1);

            }


            if (currentLineCurVert < currentLineEndVertex && nextLineCurVert < nextLineEndVertex)
            {
                triangles.Add(currentLineCurVert);
                triangles.Add(nextLineCurVert + 1);
                triangles.Add(currentLineCurVert + 1);
            }

            if (currentLineCurVert < currentLineEndVertex && nextLineCurVert == nextLineEndVertex)
            {
                triangles.Add(currentLineCurVert);
                triangles.Add(nextLineEndVertex);
                triangles.Add(currentLineCurVert + 1);
            }



            currentLineCurVert++;
            nextLineCurVert++;

            // The strip ends once both cursors reach their last vertex.
            if (currentLineCurVert >= currentLineEndVertex && nextLineCurVert >= nextLineEndVertex)
            {
                currentLineEndVertex = nextLineEndVertex;
                currentLineStartVertex = nextLineStartVertex;
                break;
            }

            // Clamps the shorter line at its last vertex so the remaining triangles fan to it.
            if (currentLineCurVert > currentLineEndVertex)
            {
                currentLineCurVert = currentLineEndVertex;
            }


            if (nextLineCurVert > nextLineEndVertex)
            {
                nextLineCurVert = nextLineEndVertex;
            }
        }

    }

    /// <summary>
    /// Samples steps-1 interior points at even fractions, plus the endpoints on request, and keeps
    /// only those that project onto the surface and pass UnityShowPoint. Length 1 with segment 0.25
    /// gives steps 4 and interior samples at 0.25, 0.5 and 0.75.
    /// </summary>
    protected List<Vector3> DrawLine(Vector3 pointFrom, Vector3 pointTo, Vector3 projectionDirection, bool includeFirstPoint, bool includeLastPoint, float segmentLength, float hoverDistance, float ProjectionDistance)
    {

        
        int steps = CalculateSteps(pointFrom, pointTo, segmentLength);
        // With 0 or 1 steps the loop adds nothing, and Reciprocal avoids dividing by zero.
        float reciprocal = Reciprocal(steps);


        List<Vector3> linePoints = new List<Vector3>();
        if (includeFirstPoint && GetSurfacePoint(pointFrom, projectionDirection, out Vector3 originalPoint, ProjectionDistance, hoverDistance))
        {
            if (ModelMaths.UnityShowPoint(originalPoint, viewerController))
                linePoints.Add(originalPoint);
        }

        for (int s = 1; s < steps; s++)
        {
            Vector3 originalLinePoint = Vector3.Lerp(pointFrom, pointTo, s * reciprocal);
            if (GetSurfacePoint(originalLinePoint, projectionDirection, out Vector3 pierced, ProjectionDistance, hoverDistance))
            {
                if (ModelMaths.UnityShowPoint(pierced, viewerController))
                    linePoints.Add(pierced);
            }


        }

        if (includeLastPoint && GetSurfacePoint(pointTo, projectionDirection, out Vector3 originalTo, ProjectionDistance, hoverDistance))
        {
            if (ModelMaths.UnityShowPoint(originalTo, viewerController))
                linePoints.Add(originalTo);
        }

        return linePoints;
    }

    /// <summary>
    /// Starts distance units out along direction and casts back toward and past the original point.
    /// It returns the first model surface met from that outside position. The hover offset uses
    /// direction as passed, so its length scales with that vector's magnitude.
    /// </summary>
    protected bool GetSurfacePoint(Vector3 originalPoint, Vector3 direction, out Vector3 point, float distance, float hoverDistance)
    {
        bool hit = false;
        point = Vector3.zero;
        RaycastHit hitInfo;

        Ray originalRay = new Ray(originalPoint, direction);
        Vector3 outsidePoint = originalRay.GetPoint(distance);

        Ray reverseRay = new Ray(outsidePoint, -direction);

        int mask = LayerMask.GetMask("Models");
        // The unlimited length lets the cast reach surfaces beyond the original point as well.
        if (Physics.Raycast(reverseRay, out hitInfo, float.MaxValue, mask))
        {
            Vector3 surfacePoint = hitInfo.point;
            if (hoverDistance != 0)
            {
                surfacePoint = surfacePoint + (direction * hoverDistance);
            }
            point = surfacePoint;
            hit = true;
        }


        return hit;
    }

    /// <summary>
    /// Returns 0 for 0 instead of infinity.
    /// </summary>
    public static float Reciprocal(float a)
    {
        if (a == 0)
        {
            return 0f;
        }
        return 1 / a;
    }

    protected int CalculateSteps(Vector3 pointFrom, Vector3 pointTo, float segmentLength)
    {
        // With no positive segment length, two steps give one interior sample at the midpoint.
        int steps = 2;


        float distance = Vector3.Distance(pointFrom, pointTo);

        if (segmentLength > 0)
        {
            // Mathf.RoundToInt rounds .5 to even, so distance 1 with segment 0.4 gives 2, and an
            // edge much shorter than the segment gives 0.
            steps = Mathf.RoundToInt(distance / segmentLength);
        }
        return steps;
    }

    internal void DestroyPolygon(AnnotationShape shape)
    {
        if (shape.gameObject != null)
        {
            Destroy(shape.gameObject);
            shape.gameObject = null;
        }
    }
}
