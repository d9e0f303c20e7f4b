// Stand-in for the Unity.Mathematics package: only the members this project calls.
using System;

#pragma warning disable CS8981 // lower-case type names, as the package has them

namespace Unity.Mathematics
{
    public struct float2
    {
        public float x;
        public float y;

        public float2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public static class math
    {
        public static float dot(float2 a, float2 b) => a.x * b.x + a.y * b.y;
        public static float sin(float x) => MathF.Sin(x);
    }
}
