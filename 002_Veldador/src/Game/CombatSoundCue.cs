namespace Veldador.Game
{
    /// <summary>Bit n selects CombatAudio's clip group n.</summary>
    [System.Flags]
    public enum CombatSoundCue { None = 0, Swing = 1, Hit = 2, Block = 4, GemResonance = 8, GemWood = 16, GemStone = 32 }
}
