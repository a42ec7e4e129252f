/*
 * Holds a moving hero together with a map id and an x and y position, all set once by the
 * constructor.
 */
using System;

using Sydano.Common.Client;

namespace Sydano.Common.Client
{
	/// <summary>
	/// waiting for move hero
	/// </summary>
	public class WaitingMoveHero
	{
		public MovingHero mh;
		public String mapid;
		public int xpos;
		public int ypos;

		public WaitingMoveHero( MovingHero MH, String Mapid, int Xpos, int Ypos)
		{
			mh    = MH;
			mapid = Mapid;
			xpos  = Xpos;
			ypos  = Ypos;
		}
	}
}
