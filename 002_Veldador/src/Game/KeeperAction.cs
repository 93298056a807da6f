namespace Veldador.Game
{
    /// <summary>
    /// Values 1 to 9 are the actions with clips, and each name is its clip's Resources name
    /// (KeeperActions). The aliases come first: Mono then names 0 and 9 None and SpinAttack.
    /// </summary>
    public enum KeeperAction
    {
        Idle = 0, ArmsSpin = 9,
        None = 0, Gather, Repair, Attack, Fight, StrafeLeft, StrafeRight, Death, Resurrect, SpinAttack,
        Run, Plant, Water, Spell, Cast, Autocast, Dig, Backflip, Cartwheel
    }
}
