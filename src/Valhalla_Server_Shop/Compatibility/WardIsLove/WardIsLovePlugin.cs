using System;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

namespace Valhalla_Server_Shop.Compatibility.WardIsLove
{
    public class WardIsLovePlugin : ModCompat
    {
        private const string GUID = "Azumatt.WardIsLove";

        public static bool IsLoaded()
        {
            return Chainloader.PluginInfos.ContainsKey(GUID);
        }

        public static Type ClassType()
        {
            return Type.GetType("WardIsLove.WardIsLovePlugin, WardIsLove");
        }

        /// <summary>
        /// The configured range of a Thorward; null when WardIsLove is not loaded.
        /// </summary>
        public static ConfigEntry<float> WardRange()
        {
            return IsLoaded() ? GetField<ConfigEntry<float>>(ClassType(), null, "WardRange") : null;
        }

        /// <summary>
        /// The configured range of a MiniThorward; null when WardIsLove is not loaded.
        /// </summary>
        public static ConfigEntry<float> WardRangeMini()
        {
            return IsLoaded() ? GetField<ConfigEntry<float>>(ClassType(), null, "WardRangeMini") : null;
        }
    }
}
