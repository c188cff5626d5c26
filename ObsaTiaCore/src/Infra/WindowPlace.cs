namespace ObsaTia.Core.Infra;

/// <summary>Где окно стояло: положение, размер и развёрнуто ли оно.</summary>
public sealed record WindowPlace(int X, int Y, int Width, int Height, bool Maximized);
