namespace Veldador.Game
{
    /// <summary>Indexes GameCursor's textures.</summary>
    public enum InteractionCursorKind { Arrow, Hand, Talk, Approach, Knife, DimTalk, DimKnife }
}
