/*
 * Five repair enumerations numbered from zero, so None, Nut, Walker, Cautious and Head are their
 * defaults.
 */
namespace MoonThemedGame.Repair
{
    public enum Fastener
    {
        Nut,
        Screw,
    }

    public enum RepairDiagnosticPhase
    {
        None,
        Power,
        Lights,
        RunningGear,
    }

    public enum RepairRevivalStyle
    {
        Walker,
        Finder,
        Skate,
    }

    public enum RepairTemperament
    {
        Cautious,
        Impatient,
        Watchful,
    }

    public enum ZombieBodyPart
    {
        Head,
        Torso,
        Arm,
        Leg,
    }
}
