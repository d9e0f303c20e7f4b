using System.Collections.Generic;
using UnityEngine;

namespace VRopter2K.MAX
{
    /// <summary>
    /// One object record as read: the name it is known by, the name in its header and one mesh per
    /// face.
    /// </summary>
    public class ObjData
    {
        public string name;
        public string name2;
        public List<MeshData> meshData;
    }

    /// <summary>One face's mesh with the bitmap cell (texNum) and bitmap (texFile) it names.</summary>
    public class MeshData
    {
        public Mesh mesh;
        public byte texNum;
        public byte texFile;
    }
}
