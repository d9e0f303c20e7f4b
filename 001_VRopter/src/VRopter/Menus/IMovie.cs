using System;
using UnityEngine;

namespace VRopter.Menus
{
    /// <summary>A playing movie: Tick advances it, Frame is the picture to show (null while there is none).</summary>
    public interface IMovie : IDisposable
    {
        Texture Frame { get; }
        bool Finished { get; }
        void Tick(float deltaTime);
    }
}
