// What a spectator watches (None, Player, Enemy, Freecam = 3) is the camera's own target kind, sent as a byte.
global using WatchKind = RefinedSpectating.CameraRig.Target;
