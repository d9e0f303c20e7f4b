// Stand-in for Unity's GeometryUtility (UnityEngine): only the members this project calls.
using System;

namespace UnityEngine
{
    public static class GeometryUtility
    {
        // Fills left, right, bottom, top, near, far; the normals point into the frustum.
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            Transform t = camera.transform;
            Matrix4x4 view = Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(t.position, t.rotation, Vector3.one).inverse;
            // Unlike Unity, which builds these planes from the camera's own projection matrix,
            // this stub always makes a perspective projection from the field of view, aspect and
            // clip planes, so an orthographic camera or a custom projection matrix is not
            // followed.
            Matrix4x4 projection = Matrix4x4.Perspective(camera.fieldOfView, camera.aspect, camera.nearClipPlane, camera.farClipPlane);
            CalculateFrustumPlanes(projection * view, planes);
        }

        public static void CalculateFrustumPlanes(Matrix4x4 worldToProjectionMatrix, Plane[] planes)
        {
            if (planes == null)
                throw new ArgumentNullException(nameof(planes));
            if (planes.Length != 6)
                throw new ArgumentException("Planes array must be of length 6.", nameof(planes));
            Vector4 w = worldToProjectionMatrix.GetRow(3);
            for (int i = 0; i < 6; i++)
            {
                Vector4 row = worldToProjectionMatrix.GetRow(i / 2);
                Vector4 p = i % 2 == 0 ? w + row : w - row;
                float m = new Vector3(p.x, p.y, p.z).magnitude;
                planes[i] = new Plane(new Vector3(p.x, p.y, p.z), p.w / m);
            }
        }

        public static Plane[] CalculateFrustumPlanes(Camera camera)
        {
            Plane[] planes = new Plane[6];
            CalculateFrustumPlanes(camera, planes);
            return planes;
        }

        // True when the box is inside or crosses every plane.
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            Vector3 c = bounds.center, e = bounds.extents;
            foreach (Plane plane in planes)
            {
                Vector3 n = plane.normal;
                float reach = MathF.Abs(n.x) * e.x + MathF.Abs(n.y) * e.y + MathF.Abs(n.z) * e.z;
                if (plane.GetDistanceToPoint(c) + reach < 0f)
                    return false;
            }
            return true;
        }
    }
}
