// Stand-in for the Unity engine (not a rebuild): Plane value type
using System;

namespace UnityEngine
{
    public struct Plane
    {
        public Vector3 normal;
        public float distance;
        public Plane(Vector3 inNormal, float d) { normal = inNormal.normalized; distance = d; }
        public bool Raycast(Ray ray, out float enter)
        {
            float vdot = Vector3.Dot(ray.direction, normal), ndot = -Vector3.Dot(ray.origin, normal) - distance;
            if (Math.Abs(vdot) < 1e-6f) { enter = 0f; return false; }
            enter = ndot / vdot;
            return enter > 0f;
        }
    }
}
