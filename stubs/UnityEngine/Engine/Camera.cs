// Stand-in for Unity's Camera (the engine is not available here): projection maths only. The camera
// looks along its transform.forward (+z, left-handed); screen points are pixels from the bottom left.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        static readonly List<Camera> cameras = new List<Camera>();
        float? fixedAspect;

        public Camera() { cameras.Add(this); }
        internal override void ResetForClone()
        {
            base.ResetForClone();
            cameras.Add(this);
        }

        // The enabled camera on an active object tagged "MainCamera", else the first active camera.
        public static Camera main
        {
            get
            {
                cameras.RemoveAll(c => !c);
                var live = cameras.Where(c => c.enabled && c.gameObject.InScene && c.gameObject.activeInHierarchy).ToList();
                return live.FirstOrDefault(c => c.CompareTag("MainCamera")) ?? live.FirstOrDefault();
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public float aspect { get => fixedAspect ?? (float)pixelWidth / pixelHeight; set => fixedAspect = value; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;

        // Half the view's height and width at distance 1 (perspective) or in world units (orthographic).
        float HalfHeight => orthographic ? orthographicSize : Mathf.Tan(fieldOfView * Mathf.Deg2Rad / 2f);

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var l = transform.InverseTransformDirection(position - transform.position);
            float h = HalfHeight, w = h * aspect, z = l.z;
            float k = orthographic ? 1f : z;
            return new Vector3(0.5f + l.x / (k * w * 2f), 0.5f + l.y / (k * h * 2f), z);
        }

        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float h = HalfHeight, w = h * aspect, z = position.z;
            float k = orthographic ? 1f : z;
            var l = new Vector3((position.x - 0.5f) * 2f * w * k, (position.y - 0.5f) * 2f * h * k, z);
            return transform.position + transform.TransformDirection(l);
        }

        public Vector3 WorldToScreenPoint(Vector3 position) => ViewportToScreenPoint(WorldToViewportPoint(position));
        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));
        public Vector3 ScreenToViewportPoint(Vector3 position) => new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z);
        public Vector3 ViewportToScreenPoint(Vector3 position) => new Vector3(position.x * pixelWidth, position.y * pixelHeight, position.z);

        // From the near plane through the point, as Unity's.
        public Ray ViewportPointToRay(Vector3 position)
        {
            var p = new Vector3(position.x, position.y, nearClipPlane);
            var origin = ViewportToWorldPoint(p);
            var dir = orthographic ? transform.forward : (origin - transform.position).normalized;
            return new Ray(origin, dir);
        }
        public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));
    }
}
