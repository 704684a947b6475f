namespace GTFOPause
{
    /// <summary>Everything that can hold the game paused at the same time.</summary>
    [System.Flags]
    internal enum PauseReason
    {
        None = 0,
        Menu = 1,
        Hotkey = 2,
        Remote = 4,
    }
}
