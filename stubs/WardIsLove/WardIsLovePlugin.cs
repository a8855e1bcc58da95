// Stand-in for the WardIsLove mod: its plug-in with the configured ward ranges that wards fall
// back to when their own radius is not set.
using BepInEx;
using BepInEx.Configuration;

namespace WardIsLove
{
    [BepInPlugin("Azumatt.WardIsLove", "WardIsLove", "3.0.0")]
    public class WardIsLovePlugin : BaseUnityPlugin
    {
        public static ConfigEntry<float> WardRange;
        public static ConfigEntry<float> WardRangeMini;

        private void Awake()
        {
            WardRange = Config.Bind("Ward", "WardRange", 20f, "Range of a Thorward.");
            WardRangeMini = Config.Bind("Ward", "WardRangeMini", 10f, "Range of a MiniThorward.");
        }
    }
}
