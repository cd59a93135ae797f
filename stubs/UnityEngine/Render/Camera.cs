// Stand-in for the Unity engine (not the engine): cameras with real projection math from their transform and the screen size, and lights as value holders.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }

    public partial class Camera : Behaviour
    {
        float? fixedAspect;

        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public int cullingMask { get; set; } = -1;
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;

        /// <summary>The first enabled camera tagged MainCamera, as the engine finds it.</summary>
        public static Camera main
        {
            get
            {
                foreach (var c in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                    if (c.isActiveAndEnabled && c.gameObject.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        public static Camera[] allCameras
        {
            get
            {
                var list = new List<Camera>();
                foreach (var c in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                    if (c.isActiveAndEnabled) list.Add(c);
                return list.ToArray();
            }
        }

        /// <summary>The pixel area: rect over the target texture, or over the screen.</summary>
        public Rect pixelRect
        {
            get
            {
                float w = targetTexture != null ? targetTexture.width : Screen.width;
                float h = targetTexture != null ? targetTexture.height : Screen.height;
                return new Rect(rect.x * w, rect.y * h, rect.width * w, rect.height * h);
            }
        }

        public float aspect
        {
            get => fixedAspect ?? (pixelRect.height > 0f ? pixelRect.width / pixelRect.height : 1f);
            set => fixedAspect = value;
        }

        /// <summary>Nothing is drawn.</summary>
        public void Render() { }

        float TanHalf => Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        /// <summary>A world point in the camera's own axes (x right, y up, z along the view).</summary>
        Vector3 ToLocal(Vector3 world) => Quaternion.Inverse(transform.rotation) * (world - transform.position);

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 p = ToLocal(position);
            float sx, sy;
            if (orthographic) { sx = orthographicSize * aspect; sy = orthographicSize; }
            else
            {
                float z = Mathf.Abs(p.z) < 1e-6f ? 1e-6f : p.z;
                sx = z * TanHalf * aspect; sy = z * TanHalf;
            }
            return new Vector3(p.x / sx * 0.5f + 0.5f, p.y / sy * 0.5f + 0.5f, p.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            Rect r = pixelRect;
            return new Vector3(r.x + v.x * r.width, r.y + v.y * r.height, v.z);
        }

        /// <summary>The ray from the near plane through a viewport point (0..1 over the camera's area).</summary>
        public Ray ViewportPointToRay(Vector3 position)
        {
            float nx = position.x * 2f - 1f, ny = position.y * 2f - 1f;
            Quaternion rot = transform.rotation;
            if (orthographic)
            {
                var origin = transform.position + rot * new Vector3(nx * orthographicSize * aspect, ny * orthographicSize, nearClipPlane);
                return new Ray(origin, rot * Vector3.forward);
            }
            var dir = new Vector3(nx * TanHalf * aspect, ny * TanHalf, 1f);
            return new Ray(transform.position + rot * (dir * nearClipPlane), (rot * dir).normalized);
        }

        public Ray ScreenPointToRay(Vector3 position)
        {
            Rect r = pixelRect;
            return ViewportPointToRay(new Vector3((position.x - r.x) / r.width, (position.y - r.y) / r.height, 0f));
        }

        /// <summary>The six planes (left, right, bottom, top, near, far), normals pointing inside.</summary>
        internal void FrustumPlanes(Plane[] planes)
        {
            Quaternion rot = transform.rotation;
            Vector3 pos = transform.position;
            Vector3 fwd = rot * Vector3.forward;
            if (orthographic)
            {
                float w = orthographicSize * aspect, h = orthographicSize;
                Vector3 right = rot * Vector3.right, up = rot * Vector3.up;
                planes[0] = new Plane(right, pos - right * w);
                planes[1] = new Plane(-right, pos + right * w);
                planes[2] = new Plane(up, pos - up * h);
                planes[3] = new Plane(-up, pos + up * h);
            }
            else
            {
                float tx = TanHalf * aspect, ty = TanHalf;
                planes[0] = new Plane((rot * new Vector3(1f, 0f, tx)).normalized, pos);
                planes[1] = new Plane((rot * new Vector3(-1f, 0f, tx)).normalized, pos);
                planes[2] = new Plane((rot * new Vector3(0f, 1f, ty)).normalized, pos);
                planes[3] = new Plane((rot * new Vector3(0f, -1f, ty)).normalized, pos);
            }
            planes[4] = new Plane(fwd, pos + fwd * nearClipPlane);
            planes[5] = new Plane(-fwd, pos + fwd * farClipPlane);
        }
    }

    public static partial class GeometryUtility
    {
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes) => camera.FrustumPlanes(planes);
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public sealed partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public int cullingMask { get; set; } = -1;
    }
}
