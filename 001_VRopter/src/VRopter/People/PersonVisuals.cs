using System;
using UnityEngine;
using VRopter.World;

namespace VRopter.People
{
    // How a person looks: its figure (PeopleRules.Figure), head image and clothes (0..13).
    public sealed class PersonLook
    {
        public int figure;
        public int headImage;
        public int clothes;
    }

    // The drawn figure of a person, stepped through its clips one 0.08 s frame at a time.
    public interface IPersonVisual
    {
        Transform Root { get; }
        void SetAnimation(string mnemonic);
        void StepFrame();
        void Destroy();
    }

    public static class PersonVisuals
    {
        // Makes the figure for a look under a parent; null when the look can't be shown.
        public static Func<PersonLook, Transform, IPersonVisual> Create = PrivAnimFigureVisual.Create;
    }

    // The people's animation set: the clips of each figure, by four-letter mnemonic.
    public sealed class PrivAnim
    {
        // TODO(people): read the figures' animation frames from the game folder. Until then every
        // figure has the clips the code asks for, one frame each.
        public static PrivAnim Shared { get; } = new PrivAnim();

        static readonly string[] Clips = { "NoMo", "1Wal", "1Run", "FaCl", "Whoa", "2Gab", "HipH", "Yumm", "Thro", "Dead" };

        public bool Has(int figure, string clip) => Array.IndexOf(Clips, clip) >= 0;

        public int FrameCount(int figure, string clip) => Has(figure, clip) ? 1 : 0;
    }

    // A figure of the animation set under its own object, which the owner moves and turns.
    public sealed class PrivAnimFigureVisual : IPersonVisual
    {
        // A standing figure is as tall as a person's 16-unit body.
        public static float StandingHeight => 16f * SimSpace.WorldPerUnit;

        readonly PrivAnim anim;
        readonly int figure;
        string clip;
        int frame;

        public Transform Root { get; }

        PrivAnimFigureVisual(PrivAnim anim, PersonLook look, Transform parent)
        {
            this.anim = anim;
            figure = look.figure;
            Root = new GameObject("Figure " + look.figure).transform;
            Root.SetParent(parent, false);
        }

        public static IPersonVisual Create(PersonLook look, Transform parent)
        {
            if (look == null || PrivAnim.Shared == null) return null;
            return new PrivAnimFigureVisual(PrivAnim.Shared, look, parent);
        }

        // A clip the figure doesn't have leaves the current one playing.
        public void SetAnimation(string mnemonic)
        {
            if (mnemonic == clip || !anim.Has(figure, mnemonic)) return;
            clip = mnemonic;
            frame = 0;
        }

        public void StepFrame()
        {
            if (clip != null) frame = (frame + 1) % Mathf.Max(1, anim.FrameCount(figure, clip));
        }

        public void Destroy()
        {
            if (Root != null) UnityEngine.Object.Destroy(Root.gameObject);
        }
    }
}
