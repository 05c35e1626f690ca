/*
 * Maths between model space (right-handed, z up, as the CRS steps are written) and Unity space
 * (left-handed, y up), plus bounding boxes and visibility tests for the loaded model.
 */
using UnityEngine;

public static class ModelMaths
{
    public const string ClippingShaderName = "Custom/ClippingPlanes";

    // Points closer than this to a hit are treated as lying on the hit surface.
    const float SurfaceTolerance = 0.01f;

    public static Vector3 ModelToUnityPosition(Vector3 modelPosition)
    {
        return new Vector3(modelPosition.x, modelPosition.z, modelPosition.y);
    }

    public static Vector3 UnityToModelPosition(Vector3 unityPosition)
    {
        return new Vector3(unityPosition.x, unityPosition.z, unityPosition.y);
    }

    /// <summary>
    /// Maps a model rotation axis (or per-axis euler angles) to Unity. Swapping y and z mirrors
    /// space, which turns a right-handed rotation into a left-handed one, so the sign flips too.
    /// </summary>
    public static Vector3 ModelToUnityEulerRotation(Vector3 modelRotation)
    {
        return -ModelToUnityPosition(modelRotation);
    }

    public static void TranslateGameObjectInModelSpace(Transform transform, Vector3 translation)
    {
        transform.position += ModelToUnityPosition(translation);
    }

    /// <summary>
    /// Scales about the origin along the model axes. Exact for uniform scales, and for others while
    /// the object's axes lie along the world axes.
    /// </summary>
    public static void ScaleGameObjectInModelSpace(Transform transform, Vector3 scale)
    {
        Vector3 unityScale = ModelToUnityPosition(scale);
        Quaternion rotation = transform.rotation;
        transform.position = Vector3.Scale(transform.position, unityScale);
        transform.localScale = Vector3.Scale(transform.localScale, new Vector3(
            Vector3.Scale(unityScale, rotation * Vector3.right).magnitude,
            Vector3.Scale(unityScale, rotation * Vector3.up).magnitude,
            Vector3.Scale(unityScale, rotation * Vector3.forward).magnitude));
    }

    /// <summary>
    /// Rotates about the origin by x degrees about model x, then y about model y, then z about model z.
    /// </summary>
    public static void RotateGameObjectWithEulerXYZRightHandedInModelSpace(Transform transform, Vector3 euler)
    {
        transform.RotateAround(Vector3.zero, ModelToUnityEulerRotation(new Vector3(1, 0, 0)), euler.x);
        transform.RotateAround(Vector3.zero, ModelToUnityEulerRotation(new Vector3(0, 1, 0)), euler.y);
        transform.RotateAround(Vector3.zero, ModelToUnityEulerRotation(new Vector3(0, 0, 1)), euler.z);
    }

    public static Bounds GetBoundingBox(GameObject model)
    {
        Bounds bounds = new Bounds();
        if (model == null)
        {
            return bounds;
        }

        bool first = true;
        foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>())
        {
            if (first)
            {
                bounds = renderer.bounds;
                first = false;
            }
            else
            {
                bounds.Encapsulate(renderer.bounds);
            }
        }
        return bounds;
    }

    /// <summary>
    /// Width (x) and height (y) of the model's bounding box as seen from the given camera view.
    /// </summary>
    public static Vector2 GetMaxDimension(GameObject model, ViewerView.CameraView cameraView)
    {
        Vector3 size = GetBoundingBox(model).size;
        switch (cameraView)
        {
            case ViewerView.CameraView.top:
            case ViewerView.CameraView.bottom:
                return new Vector2(size.z, size.x);
            case ViewerView.CameraView.front:
            case ViewerView.CameraView.back:
                return new Vector2(size.z, size.y);
            default:
                return new Vector2(size.x, size.y);
        }
    }

    /// <summary>
    /// The point of the segment lineStart-lineEnd that is closest to point.
    /// </summary>
    public static Vector3 ClosestPointOnLine(Vector3 lineStart, Vector3 lineEnd, Vector3 point)
    {
        Vector3 line = lineEnd - lineStart;
        float lengthSquared = line.sqrMagnitude;
        if (lengthSquared == 0f)
        {
            return lineStart;
        }
        float t = Mathf.Clamp01(Vector3.Dot(point - lineStart, line) / lengthSquared);
        return lineStart + line * t;
    }

    public static Vector3 SnapEulers(Vector3 eulers)
    {
        return new Vector3(SnapAngle(eulers.x), SnapAngle(eulers.y), SnapAngle(eulers.z));
    }

    static float SnapAngle(float angle)
    {
        return Mathf.Round(angle / 90f) * 90f;
    }

    public static void SubstituteClippingShader(GameObject model)
    {
        Shader shader = Shader.Find(ClippingShaderName);
        if (model == null || shader == null)
        {
            return;
        }

        foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>())
        {
            foreach (Material material in renderer.materials)
            {
                material.shader = shader;
            }
        }
    }

    /// <summary>
    /// A point is shown when no active clipping plane clips it, it is in front of the camera and
    /// no visible part of the model lies between the camera and it.
    /// </summary>
    public static bool UnityShowPoint(Vector3 point, ViewerController viewerController)
    {
        PlaneController planeController = viewerController.planeController;
        Camera camera = Camera.main;
        if (!planeController.IsPointVisible(point) || camera.WorldToScreenPoint(point).z <= 0f)
        {
            return false;
        }

        // An orthographic view sees from far behind the camera.
        Vector3 origin = camera.transform.position;
        if (camera.orthographic)
        {
            origin -= camera.transform.forward * 10000f;
        }

        Vector3 direction = point - origin;
        float distance = direction.magnitude - SurfaceTolerance;
        direction.Normalize();
        int mask = LayerMask.GetMask("Models");
        while (distance > 0f && Physics.Raycast(origin, direction, out RaycastHit hit, distance, mask))
        {
            // Parts of the model cut away by a clipping plane do not hide anything.
            if (planeController.IsPointVisible(hit.point))
            {
                return false;
            }
            origin = hit.point + direction * SurfaceTolerance;
            distance -= hit.distance + SurfaceTolerance;
        }
        return true;
    }
}
