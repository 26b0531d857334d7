// Stand-in for the engine (UnityEngine): Random, a seedable xorshift128 generator shared by the whole game.
using System;

namespace UnityEngine
{
	public static class Random
	{
		static uint s_X, s_Y, s_Z, s_W;
		static int s_Seed;

		static Random() { InitState(Environment.TickCount); }

		static void InitState(int seed)
		{
			s_Seed = seed;
			ulong state = (ulong)(uint)seed;
			s_X = Mix(ref state);
			s_Y = Mix(ref state);
			s_Z = Mix(ref state);
			s_W = Mix(ref state) | 1u;
		}

		public static int seed { get { return s_Seed; } set { InitState(value); } }

		// splitmix64 step, to spread a small seed over the whole state.
		static uint Mix(ref ulong state)
		{
			ulong z = state += 0x9E3779B97F4A7C15UL;
			z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
			z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
			return (uint)((z ^ (z >> 31)) >> 32);
		}

		static uint Next()
		{
			uint t = s_X ^ (s_X << 11);
			s_X = s_Y; s_Y = s_Z; s_Z = s_W;
			s_W = s_W ^ (s_W >> 19) ^ t ^ (t >> 8);
			return s_W;
		}

		// 0..1, both ends included.
		public static float value { get { return (Next() & 0x7FFFFFu) / (float)0x7FFFFF; } }

		public static float Range(float min, float max) { return min + (max - min) * value; }

		// min included, max excluded (min when they are equal).
		public static int Range(int min, int max)
		{
			if (min == max) return min;
			if (min < max) return min + (int)(Next() % (uint)((long)max - min));
			return min - (int)(Next() % (uint)((long)min - max));
		}
	}
}
