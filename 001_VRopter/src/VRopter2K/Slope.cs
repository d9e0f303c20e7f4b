using UnityEngine;

namespace VRopter2K
{
    /// <summary>
    /// Mesh data for a slope.
    /// </summary>
    public class Slope
    {
        public Vector3[] vertices;
        /// <summary>
        /// Read as a mesh triangle list: presumably three indices into vertices per triangle.
        /// </summary>
        public int[] triangles;

        /// <summary>
        /// Constructs a slope from mesh vertices and triangles.
        /// </summary>
        /// <param name="vertices">Mesh vertices.</param>
        /// <param name="triangles">Mesh triangles.</param>
        public Slope(Vector3[] vertices, int[] triangles)
        {
            this.vertices = vertices;
            this.triangles = triangles;
        }
    }
}
