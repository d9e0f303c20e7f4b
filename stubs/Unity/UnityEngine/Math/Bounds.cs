// Stand-in for Unity's Bounds (UnityEngine): only the members this project calls.
using System;

namespace UnityEngine
{
    // Axis-aligned box held as centre and half-size.
    public struct Bounds : IEquatable<Bounds>
    {
        Vector3 m_Center;
        Vector3 m_Extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            m_Center = center;
            m_Extents = size * 0.5f;
        }

        /// <summary>
        /// These are read-only here, unlike Unity's Bounds, which also lets center, size, min and
        /// max be set.
        /// </summary>
        public Vector3 center => m_Center;
        public Vector3 extents { get => m_Extents; set => m_Extents = value; }
        public Vector3 size => m_Extents * 2f;
        public Vector3 min => m_Center - m_Extents;
        public Vector3 max => m_Center + m_Extents;

        public void SetMinMax(Vector3 min, Vector3 max)
        {
            m_Extents = (max - min) * 0.5f;
            m_Center = min + m_Extents;
        }

        public void Encapsulate(Vector3 point) => SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));

        // The box around this box's eight corners moved by m.
        internal Bounds Transformed(Matrix4x4 m)
        {
            var box = new Bounds(m.MultiplyPoint3x4(m_Center), Vector3.zero);
            for (int corner = 0; corner < 8; corner++)
            {
                var sign = new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f);
                box.Encapsulate(m.MultiplyPoint3x4(m_Center + Vector3.Scale(m_Extents, sign)));
            }
            return box;
        }

        public bool Equals(Bounds other) => m_Center.Equals(other.m_Center) && m_Extents.Equals(other.m_Extents);
        public override bool Equals(object other) => other is Bounds b && Equals(b);
        public override int GetHashCode() => m_Center.GetHashCode() ^ (m_Extents.GetHashCode() << 2);
        public override string ToString() => "Center: " + m_Center + ", Extents: " + m_Extents;
    }
}
