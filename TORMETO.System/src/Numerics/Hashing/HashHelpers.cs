/*
 * Hashing helpers: a random seed chosen once when the class is first used, and a mixer that folds
 * two hash codes into one.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.Versioning;

namespace System.Numerics.Hashing {
	internal static class HashHelpers {

		public static readonly int RandomSeed = new Random().Next( int.MinValue, int.MaxValue );

		/// <summary>
		/// Mono参照
		/// </summary>
		public static int Combine( int h1, int h2 ) {
			unchecked {
				// Rotates h1 left by 5 bits, adds h1, then XORs h2; h1=1, h2=0 gives 32+1=33.
				return ( ( ( h1 << 5 ) | ( int )( ( uint )h1 >> 27 ) ) + h1 ) ^ h2;
			}
		}
	}
}
