namespace JALVATOR.AdvancedArmorStand;

/// <summary>
///     Marks a stand's ZDO with the session that has it open, so that other clients can tell it is in use.
/// </summary>
internal static class StandLock
{
    /// <summary>
    /// A stable hash, so every client reads and writes the same field.
    /// </summary>
    private static readonly int OpenedByKey = "jalvator.advancedarmorstand.openedby".GetStableHashCode();

    /// <summary>Whether another session marked the stand and also owns its ZDO.</summary>
    internal static bool IsHeldByOther(ZDO zdo)
    {
        long holder = zdo.GetLong(OpenedByKey, 0L);
        // A mark counts only while its session also owns the ZDO. The client's own mark never
        // blocks it.
        return holder != 0L && holder != ZDOMan.GetSessionID() && holder == zdo.GetOwner();
    }

    /// <summary>
    /// This overwrites any mark that is already there.
    /// </summary>
    internal static void Take(ZDO zdo) => zdo.Set(OpenedByKey, ZDOMan.GetSessionID());

    /// <summary>Writes the mark empty, and only over a mark this client wrote.</summary>
    internal static void Release(ZDO zdo)
    {
        // Zero means free; only the owner writes it.
        if (zdo.IsOwner() && zdo.GetLong(OpenedByKey, 0L) == ZDOMan.GetSessionID())
        {
            zdo.Set(OpenedByKey, 0L);
        }
    }
}
