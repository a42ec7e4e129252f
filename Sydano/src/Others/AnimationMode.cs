/*
 * Declares the same four animation playback modes inside the Others namespace.
 */
namespace Others {
	public enum AnimationMode {
		PlayAlways = 0,
		PlayOnce = 1,
		PlayTimeout = 2,
		PlayMove = 3
	}
}
