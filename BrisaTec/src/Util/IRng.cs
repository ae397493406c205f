/*
 * Random number generator contract offering doubles, floats, ints, longs and unsigned values, with
 * optional max or min/max bounds, plus seeding through SetSeed and random strings built from given
 * characters.
 */
namespace BrisaTec.Util {
	// common interface for random number generator
	public interface IRng {
		double GenerateDouble();
		double GenerateDouble(double range);
		int GenerateInt();
		int GenerateInt(int max);
		int GenerateInt(int min, int max);
		long GenerateLong();
		long GenerateLong(long max);
		long GenerateLong(long min, long max);
		float GenerateSingle();
		float GenerateSingle(float range);
		float GenerateSingle(float min, float max);
		uint GenerateUint();
		uint GenerateUint(uint max);
		uint GenerateUint(uint min, uint max);
		ulong GenerateUlong();
		void SetSeed(ulong seed);
		string GenerateString(string chars, int length);
	}
}
