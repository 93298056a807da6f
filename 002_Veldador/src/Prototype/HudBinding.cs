namespace Veldador.Prototype
{
    /// <summary>
    /// Indexes ActionPreferences' defaults and DesktopSettings' labels. The action bar's names for
    /// the food, gem, accessory and upgrade keys are aliases of the bindings they use.
    /// </summary>
    public enum HudBinding
    {
        Map, Inventory, Filet, StirFry, HotPot, Character, Journal, Guard, Knife, GemBag,
        SpicyFilet, SpicyStirFry, SpicyHotPot,
        Food1 = Filet, Accessories = Guard, Gems = Knife, Upgrades = SpicyFilet
    }
}
