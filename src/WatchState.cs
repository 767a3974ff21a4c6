using UnityEngine;

namespace RefinedSpectating;

// What another spectator is watching, and when that was last received.
internal struct WatchState
{
	public WatchKind Kind;
	public int Player;
	public ulong Enemy;
	public Vector3 Pos;
	public float Received;

	// Both watch the same player or the same enemy. Nothing and freecam never match.
	public bool SameTarget(in WatchState o)
	{
		if (Kind != o.Kind || Kind == WatchKind.None || Kind == WatchKind.Freecam) return false;
		// The field for the other kind is ignored, so whatever value it holds never affects the
		// match.
		return Kind == WatchKind.Player ? Player == o.Player : Enemy == o.Enemy;
	}
}
