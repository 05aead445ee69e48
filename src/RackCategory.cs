namespace TruckArmory
{
    /// <summary>
    /// The kind of slot an item hangs on. None marks an item that is never racked.
    /// </summary>
    internal enum RackCategory
    {
        None,
        Weapon,
        Tech,
        Shelf
    }
}
