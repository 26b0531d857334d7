using System;

/// <summary>
/// Random numbers with the same sequence for a seed on every machine and runtime (SplitMix64),
/// so that client and server universes stay equal.
/// </summary>
public class GameRandom
{
	ulong state;

	public GameRandom() : this(Environment.TickCount)
	{
	}

	public GameRandom(int seed)
	{
		state = (uint)seed;
	}

	ulong NextULong()
	{
		ulong z = (state += 0x9E3779B97F4A7C15UL);
		z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
		z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
		return z ^ (z >> 31);
	}

	/// <summary>
	/// In [0, 1).
	/// </summary>
	public double NextDouble()
	{
		return (NextULong() >> 11) * (1.0 / (1UL << 53));
	}

	public float NextFloat()
	{
		return (float)((NextULong() >> 40) * (1.0 / (1UL << 24)));
	}

	/// <summary>
	/// In [0, int.MaxValue).
	/// </summary>
	public int Next()
	{
		return Next(int.MaxValue);
	}

	/// <summary>
	/// In [0, max); 0 when max is 0 or less.
	/// </summary>
	public int Next(int max)
	{
		return max <= 0 ? 0 : (int)(NextULong() % (ulong)max);
	}

	/// <summary>
	/// In [min, max); min when max is not above min.
	/// </summary>
	public int Next(int min, int max)
	{
		return max <= min ? min : min + (int)(NextULong() % (ulong)((long)max - min));
	}
}
