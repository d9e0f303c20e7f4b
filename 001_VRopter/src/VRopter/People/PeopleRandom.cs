namespace VRopter.People
{
    public sealed class PeopleRandom
    {
        ushort state;

        /// <summary>
        /// A zero state would stay zero forever, so a seed whose low 16 bits are 0 is replaced.
        /// </summary>
        public PeopleRandom(int seed) => state = (ushort)((ushort)seed == 0 ? 0x2a2a : seed);

        public ushort Raw()
        {
            ushort v = (state & 0x8000) != 0
                ? (ushort)((ushort)(state * 2) ^ 0x1bf5)
                : (ushort)(state * 2);
            state ^= v;
            return v;
        }

        /// <summary>
        /// A bound of zero or less returns 0.
        /// </summary>
        public int Next(int bound) => bound <= 0 ? 0 : Raw() % bound;
    }
}
