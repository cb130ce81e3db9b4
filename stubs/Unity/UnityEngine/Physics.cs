// Stand-in for Unity's Camera, Physics and Input. Camera and Physics do their geometry for real: a pinhole
// camera from the transform and the field of view, and rays against the world bounds of enabled colliders
// (a mesh collider: its triangles).
// Input is fed by the player's console (PressKey, HoldKeyForNextClick, PressMouseButton, mousePosition).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }
        public Vector3 center { get; set; }
        public Vector3 extents { get; set; }
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        // Slab test; the distance along the ray to the entry point (0 when the origin is inside).
        public bool IntersectRay(Ray ray, out float distance)
        {
            float tMin = 0f, tMax = float.MaxValue;
            Vector3 o = ray.origin, d = ray.direction, lo = min, hi = max;
            for (int axis = 0; axis < 3; axis++)
            {
                float oa = axis == 0 ? o.x : axis == 1 ? o.y : o.z;
                float da = axis == 0 ? d.x : axis == 1 ? d.y : d.z;
                float la = axis == 0 ? lo.x : axis == 1 ? lo.y : lo.z;
                float ha = axis == 0 ? hi.x : axis == 1 ? hi.y : hi.z;
                if (Mathf.Abs(da) < 1E-8f)
                {
                    if (oa < la || oa > ha) { distance = 0f; return false; }
                    continue;
                }
                float t1 = (la - oa) / da, t2 = (ha - oa) / da;
                if (t1 > t2) (t1, t2) = (t2, t1);
                tMin = Mathf.Max(tMin, t1);
                tMax = Mathf.Min(tMax, t2);
                if (tMin > tMax) { distance = 0f; return false; }
            }
            distance = tMin;
            return true;
        }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        internal virtual Bounds LocalBounds => new Bounds(Vector3.zero, Vector3.one);

        // Where a ray meets the collider: its world bounds.
        internal virtual bool Raycast(Ray ray, out float distance) => bounds.IntersectRay(ray, out distance);

        public Bounds bounds
        {
            get
            {
                Bounds local = LocalBounds;
                Vector3 lo = local.min, hi = local.max;
                Vector3 wMin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
                Vector3 wMax = -wMin;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 corner = new Vector3((i & 1) == 0 ? lo.x : hi.x, (i & 2) == 0 ? lo.y : hi.y, (i & 4) == 0 ? lo.z : hi.z);
                    Vector3 w = transform.TransformPoint(corner);
                    wMin = Vector3.Min(wMin, w);
                    wMax = Vector3.Max(wMax, w);
                }
                return new Bounds((wMin + wMax) * 0.5f, wMax - wMin);
            }
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBounds => new Bounds(center, size);
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        internal override Bounds LocalBounds
        {
            get
            {
                Vector3[] v = sharedMesh?.vertices;
                if (v == null || v.Length == 0) return new Bounds(Vector3.zero, Vector3.zero);
                Vector3 lo = v[0], hi = v[0];
                foreach (Vector3 p in v) { lo = Vector3.Min(lo, p); hi = Vector3.Max(hi, p); }
                return new Bounds((lo + hi) * 0.5f, hi - lo);
            }
        }

        // A mesh collider is its triangles (either side; none without a mesh), so that a ray past the corner
        // of one hex cell reaches the next one.
        internal override bool Raycast(Ray ray, out float distance)
        {
            distance = float.MaxValue;
            if (sharedMesh == null) return false;
            Vector3[] v = sharedMesh.vertices;
            int[] t = sharedMesh.triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                if (RayTriangle(ray, transform.TransformPoint(v[t[i]]), transform.TransformPoint(v[t[i + 1]]), transform.TransformPoint(v[t[i + 2]]), out float d))
                    distance = Mathf.Min(distance, d);
            }
            return distance < float.MaxValue;
        }

        // Moller-Trumbore, with a little tolerance: a ray through a shared vertex or edge meets the triangles.
        private static bool RayTriangle(Ray ray, Vector3 a, Vector3 b, Vector3 c, out float distance)
        {
            const float tolerance = 1E-4f;
            distance = 0f;
            Vector3 e1 = b - a, e2 = c - a;
            Vector3 p = Vector3.Cross(ray.direction, e2);
            float det = Vector3.Dot(e1, p);
            // Either winding passes this test, so a ray hits back faces too; Unity's mesh raycasts
            // skip back faces unless Physics.queriesHitBackfaces is set.
            if (Mathf.Abs(det) < 1E-8f) return false;
            Vector3 s = ray.origin - a;
            float u = Vector3.Dot(s, p) / det;
            if (u < -tolerance || u > 1f + tolerance) return false;
            Vector3 q = Vector3.Cross(s, e1);
            float w = Vector3.Dot(ray.direction, q) / det;
            if (w < -tolerance || u + w > 1f + tolerance) return false;
            distance = Vector3.Dot(e2, q) / det;
            return distance >= 0f;
        }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
        public float distance { get; internal set; }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        private static readonly List<string> s_Layers = new List<string>
            { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "Terrain", "EffectsLayer" };
        /// <summary>
        /// Only Unity's built-in layer names are known here, so any user-defined layer name gives
        /// -1 and GetMask leaves it out of the mask.
        /// </summary>
        public static int NameToLayer(string layerName) => s_Layers.IndexOf(layerName);
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static void IgnoreCollision(Collider a, Collider b) { }   // no collisions here, only rays

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            var hits = new List<RaycastHit>();
            foreach (Collider c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && query == QueryTriggerInteraction.Ignore) continue;
                if (c.Raycast(ray, out float distance) && distance <= maxDistance)
                    hits.Add(new RaycastHit { collider = c, distance = distance });
            }
            return hits.ToArray();
        }
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity) =>
            RaycastAll(ray, maxDistance, ~0, QueryTriggerInteraction.UseGlobal);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity) =>
            RaycastAll(new Ray(origin, direction), maxDistance);

        /// <summary>
        /// The default mask ~0 includes the Ignore Raycast layer, unlike Unity, whose default is
        /// Physics.DefaultRaycastLayers and leaves that layer out.
        /// </summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = ~0)
        {
            RaycastHit[] hits = RaycastAll(ray, maxDistance, layerMask, QueryTriggerInteraction.UseGlobal);
            hitInfo = hits.OrderBy(h => h.distance).FirstOrDefault();
            return hits.Length > 0;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance) =>
            Raycast(new Ray(origin, direction), out hitInfo, maxDistance);
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;

        public static Camera main =>
            FindObjectsByType<Camera>(FindObjectsSortMode.InstanceID).FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");

        private float Aspect => Screen.height > 0 ? (float)Screen.width / Screen.height : 1f;

        // Pinhole camera looking along transform.forward; screen (0,0) is the bottom-left corner.
        public Ray ScreenPointToRay(Vector3 pos)
        {
            float tanHalf = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float nx = (pos.x / Screen.width) * 2f - 1f;
            float ny = (pos.y / Screen.height) * 2f - 1f;
            Vector3 local = new Vector3(nx * tanHalf * Aspect, ny * tanHalf, 1f);
            // The ray starts at the camera position here, while in Unity it starts on the camera's
            // near clip plane.
            return new Ray(transform.position, transform.rotation * local);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float tanHalf = Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            if (Mathf.Abs(local.z) < 1E-6f) return new Vector3(0f, 0f, local.z);
            float nx = local.x / (local.z * tanHalf * Aspect);
            float ny = local.y / (local.z * tanHalf);
            return new Vector3((nx + 1f) * 0.5f * Screen.width, (ny + 1f) * 0.5f * Screen.height, local.z);
        }
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed, settable 1920 by 1080 here; Unity's Screen.width and Screen.height report the
        /// real window and cannot be set.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        A = 97, D = 100, E = 101, Q = 113, R = 114, S = 115, W = 119,
        KeypadEnter = 271, RightShift = 303, LeftShift = 304, RightAlt = 307, LeftAlt = 308,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325,
    }

    // The console feeds it: a key or a mouse button pressed is down (and held) during the next frame; a key
    // held for the next click stays held until that click's frame has passed; the mouse stays where it was moved.
    public static class Input
    {
        private static readonly Dictionary<KeyCode, int> s_DownFrame = new Dictionary<KeyCode, int>();
        private static readonly Dictionary<KeyCode, int> s_HeldUntil = new Dictionary<KeyCode, int>();
        private static readonly HashSet<KeyCode> s_HeldForClick = new HashSet<KeyCode>();
        private static readonly Dictionary<int, int> s_ButtonFrame = new Dictionary<int, int>();

        /// <summary>
        /// Settable here so the console can move the mouse; Unity's mousePosition and
        /// mouseScrollDelta are read-only.
        /// </summary>
        public static Vector3 mousePosition { get; set; } = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
        public static Vector2 mouseScrollDelta { get; set; }

        private static int NextFrame => Time.frameCount + 1;

        public static void PressKey(KeyCode key)
        {
            s_DownFrame[key] = NextFrame;
            s_HeldUntil[key] = Math.Max(NextFrame, s_HeldUntil.TryGetValue(key, out int until) ? until : 0);
        }

        // Held from now on, until the frame of the next mouse click has passed (Shift or Alt with a click).
        public static void HoldKeyForNextClick(KeyCode key)
        {
            s_HeldUntil[key] = int.MaxValue;
            s_HeldForClick.Add(key);
        }

        public static void PressMouseButton(int button)
        {
            s_ButtonFrame[button] = NextFrame;
            foreach (KeyCode key in s_HeldForClick) s_HeldUntil[key] = NextFrame;
            s_HeldForClick.Clear();
        }

        public static bool GetKeyDown(KeyCode key) => s_DownFrame.TryGetValue(key, out int frame) && frame == Time.frameCount;
        public static bool GetKey(KeyCode key) => s_HeldUntil.TryGetValue(key, out int until) && Time.frameCount <= until;
        /// <summary>
        /// True only on the frame of the press here, since a click is never held; Unity's
        /// GetMouseButton stays true for every frame the button is held down.
        /// </summary>
        public static bool GetMouseButton(int button) => GetMouseButtonDown(button);
        public static bool GetMouseButtonDown(int button) => s_ButtonFrame.TryGetValue(button, out int frame) && frame == Time.frameCount;
        /// <summary>
        /// Always 0 here for any name; Unity reads the axis from the Input Manager and throws for
        /// an axis name that is not set up there.
        /// </summary>
        public static float GetAxis(string axisName) => 0f;
    }
}
