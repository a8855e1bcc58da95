/*
 * Finds the WardIsLove type by assembly-qualified name at run time and calls its static
 * CheckAccess through ModCompat, passing point, radius and two flags in that order.
 */
using System;
using UnityEngine;

namespace Valhalla_Server_Shop.Compatibility.WardIsLove
{
    public class WardMonoscript : ModCompat
    {
        public static Type ClassType()
        {
            return Type.GetType("WardIsLove.Util.WardMonoscript, WardIsLove");
        }

        public static bool CheckAccess(Vector3 point, float radius = 0, bool flash = true, bool wardCheck = false)
        {
            return InvokeMethod<bool>(ClassType(), null, "CheckAccess", new object[] { point, radius, flash, wardCheck });
        }
    }
}
