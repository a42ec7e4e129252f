/*
 * Deterministic linear congruential generator: r advances as (r*13+97) mod 65535 on each call, so
 * equal seeds give equal sequences.
 */
namespace Sydano.Common
{
	public class CSRandom
	{
        private const int a      = 13 ;
        private const int c      = 97 ; 
        private const int m      = 65535 ;
        private       int seed;
        private       int r;

        public CSRandom(int s)
        {
            seed = s ;
            r    = seed;
        }

        public int Next()
        {        
            r  = (r * a + c) % m ;
            return r ;
        }

        public double NextDouble()
        {
            int next  = Next() ;  // [0,m)
            
            return (double)next / m ;
        }

        public int Next(int min, int max) 
        {
            int next   = Next(); // [0,m)
            // max must exceed min; with seed 1, Next(0,10) gives 0 + 110 % 10 = 0.
            return min + next % (max - min);
        }
	}
}
