namespace Veldador.Game
{
    /// <summary>In KeeperSkirtPicker's order; names other than Classic prefix the dress resources.</summary>
    public enum SkirtCut { HighLow, Classic, Walking, Bustle }
}
