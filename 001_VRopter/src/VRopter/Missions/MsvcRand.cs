namespace VRopter.Missions {
/// <summary>Linear congruential generator with the C runtime rand() sequence.</summary>
public static class MsvcRand {
	private static uint state = 1u;
	public static void Seed(uint seed) { state = seed; }
	public static int Next() {
		// Arithmetic wraps modulo 2^32 in uint; with seed 1 the first Next() returns 41.
		state = state * 214013u + 2531011u;
		// Returns bits 16 to 30 of the state, so results lie in 0..32767.
		return (int)(state >> 16 & 0x7fff);
	}
	/// <summary>
	/// Zero or negative n yields 0 and never divides; the modulo gives a small bias when n does not
	/// divide 32768.
	/// </summary>
	public static int Next(int n) => n > 0 ? Next() % n : 0;
}
}
