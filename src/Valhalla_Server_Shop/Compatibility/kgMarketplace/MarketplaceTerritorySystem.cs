/*
 * Reports whether a position lies inside any synced Marketplace territory, or false when the
 * plugin with that GUID is absent from the BepInEx chainloader. Marketplace types are touched only
 * in the separate RAW class, which is reached after that check.
 */
using BepInEx.Bootstrap;
using Marketplace.Modules.TerritorySystem;
using UnityEngine;

namespace Valhalla_Server_Shop.Compatibility.kgMarketplace
{
    public class MarketplaceTerritorySystem
    {
        private const string GUID = "MarketplaceAndServerNPCs";
        public static bool IsLoaded()
        {
            return Chainloader.PluginInfos.ContainsKey(GUID);
        }

        public static bool PointInTerritory(Vector3 pos)
        {
            if (!IsLoaded())
            {
                return false;
            }
            return MarketplaceTerritorySystem_RAW.PointInTerritory(pos);
        }
    }

    public static class MarketplaceTerritorySystem_RAW {
        public static bool PointInTerritory(Vector3 pos)
        {
            // Returns at the first territory that contains the point; an empty list yields false.
            foreach (TerritorySystem_DataTypes.Territory territory in TerritorySystem_DataTypes.SyncedTerritoriesData.Value.Territories)
            {
                if (territory.IsInside(pos))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
