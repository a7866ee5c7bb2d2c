/*
 * Four status enumerations numbered from zero, making Off, None, Online and Ok their defaults.
 */
namespace MoonThemedGame.Scavenger
{
    public enum LinkPhase
    {
        Off,
        Connecting,
        Live,
        Terminating,
    }

    public enum RivalPhase
    {
        None,
        Incoming,
        Hijacked,
    }

    public enum RobotStatus
    {
        Online,
        Failing,
        Offline,
        Evacuating,
    }

    public enum UplinkStatus
    {
        Ok,
        NoSatellite,
        OutOfRange,
        Intercepted,
        Hopping,
    }
}
