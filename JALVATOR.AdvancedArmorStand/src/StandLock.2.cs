/*
 * Keeps a per-stand mark on its ZDO holding the session ID of the peer that opened it. Release
 * clears the mark only when it is ours and we own the ZDO.
 */
using UnityEngine;

namespace JALVATOR.AdvancedArmorStand;

internal static class StandLock
{
    private static readonly int OpenedByKey = "jalvator.advancedarmorstand.openedby".GetStableHashCode();

    internal static bool IsHeldByOther(ZDO zdo)
    {
        long holder = zdo.GetLong(OpenedByKey, 0L);
        // Another peer holds the stand only if the stored ID is non-zero, is not ours, and equals
        // the ZDO owner.
        return holder != 0L && holder != ZDOMan.GetSessionID() && holder == zdo.GetOwner();
    }

    internal static void Take(ZDO zdo) => zdo.Set(OpenedByKey, ZDOMan.GetSessionID());

    internal static void Release(ZDO zdo)
    {
        if (zdo.IsOwner() && zdo.GetLong(OpenedByKey, 0L) == ZDOMan.GetSessionID())
        {
            zdo.Set(OpenedByKey, 0L);
        }
    }
}
