namespace Veldador.Game
{
    /// <summary>
    /// KeeperHud's action-bar commands in controller order: the three food slots, the three spicy
    /// drawer slots, knife, guard, travel form and town map.
    /// </summary>
    internal enum ProtoAction
    {
        Inventory = 1, Remedy = 2, Spark = 3, Pulse = 4, Roll = 13, Curl = 14, Drop = 15,
        Sprint = 5, Block = 6, Torch = 9, Underwatch = 7
    }
}
