namespace MoonThemedGame.Repair
{
    public enum Fastener
    {
        Bolt,
        Screw,
    }

    public enum RepairDiagnosticPhase
    {
        None,
        Power,
        Lights,
        RunningGear,
    }

    public enum RepairOrderTaskKind
    {
        None,
        Wheel,
        Connector,
        Casing,
    }

    public enum RepairRevivalStyle
    {
        Scavenger,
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
