using System.Collections.Generic;
using UnityEngine;
using VRopter.World;

namespace VRopter.People
{
    // The player's walker (the object tagged "Player") as the people see it: something a person
    // may ride on, and the avatar record of a save.
    public sealed class PlayerPerson : ICarrier
    {
        public static PlayerPerson Instance { get; } = new PlayerPerson();

        // The avatar record uses the offsets of a person's: the used flag, the position in the
        // original's 16.16 axes and the attitude matrix.
        const int UsedAt = 0x142, PositionAt = 0x1CC, MatrixAt = 0x1D8;

        static GameObject Walker => GameObject.FindWithTag("Player");

        public Vector3 Local
        {
            get
            {
                GameObject walker = Walker;
                return walker != null ? SimSpace.FromWorld(walker.transform.position) / Person.UnitsPerTile : Vector3.zero;
            }
        }

        public bool Alive
        {
            get
            {
                GameObject walker = Walker;
                return walker != null && walker.activeInHierarchy;
            }
        }

        // Without a walker on the map the record stays empty. No one rides the player yet, so
        // the slots are not needed.
        public void WriteSave(ChunkWriter w, Dictionary<Person, int> slots)
        {
            if (!Alive) return;
            Transform walker = Walker.transform;
            w.Short(UsedAt, 1);
            OriginalSpace.FromSim(SimSpace.FromWorld(walker.position), out int x, out int y, out int z);
            w.Int(PositionAt, x);
            w.Int(PositionAt + 4, y);
            w.Int(PositionAt + 8, z);
            float[] m = OriginalFrame.AttitudeMatrix(OriginalFrame.HeadingToOriginal(walker.eulerAngles.y * 10f), 0f, 0f);
            for (int i = 0; i < 16; i++) w.Fixed(MatrixAt + i * 4, m[i]);
        }

        // Puts the walker back where it stood and facing as it did.
        public void ReadSave(ChunkReader r, PedestrianSystem people)
        {
            GameObject walker = Walker;
            if (walker == null || r.Short(UsedAt) == 0) return;
            Vector3 at = SimSpace.ToWorld(OriginalSpace.ToSim(r.Int(PositionAt), r.Int(PositionAt + 4), r.Int(PositionAt + 8)));
            // The matrix's third row is the forward vector, (sin h, ., cos h).
            float heading = Mathf.Atan2(r.Fixed(MatrixAt + 8 * 4), r.Fixed(MatrixAt + 10 * 4)) * Mathf.Rad2Deg * 10f;
            float yaw = OriginalFrame.HeadingFromOriginal(heading) / 10f;
            // A character controller would put the walker back where it was, so it is off for the move.
            var body = walker.GetComponent<CharacterController>();
            if (body != null) body.enabled = false;
            walker.transform.SetPositionAndRotation(at, Quaternion.Euler(0f, yaw, 0f));
            if (body != null) body.enabled = true;
        }
    }
}
