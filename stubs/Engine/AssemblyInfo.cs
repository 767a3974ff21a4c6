// The game stand-in sets what the real libraries keep to themselves (object ids, paths, the clock).
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("Game")]
