// Stand-in for the game's kinds of destructible objects.
[System.Flags]
public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4, Everything = 7 }
