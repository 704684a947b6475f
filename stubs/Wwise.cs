// Stand-in for the Wwise sound engine: suspending and waking it up sets and clears a flag.
public enum AKRESULT
{
    AK_Success = 1,
    AK_Fail = 2,
}

public static class AkSoundEngine
{
    public static bool IsSuspended { get; private set; }

    public static AKRESULT Suspend(bool in_bRenderAnyway)
    {
        IsSuspended = true;
        return AKRESULT.AK_Success;
    }

    public static AKRESULT WakeupFromSuspend()
    {
        IsSuspended = false;
        return AKRESULT.AK_Success;
    }
}
