namespace Shadow.RayRisk
{
    /// <summary>
    /// The poses the Force states play on Rey's rig (ReyPoses draws them). Choke, Storm, Meditate
    /// and Lightning are channels, held until released; the others are casts that run their
    /// course.
    /// </summary>
    internal enum ForcePose
    {
        Pull,
        Push,
        PunchRight,
        PunchLeft,
        PunchBoth,
        Dash,
        Choke,
        Storm,
        Meditate,
        Lightning,
        Strike
    }
}
