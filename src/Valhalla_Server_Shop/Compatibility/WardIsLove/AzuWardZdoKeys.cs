namespace Valhalla_Server_Shop.Compatibility.WardIsLove
{
    /// <summary>
    /// ZDO keys under which WardIsLove stores a ward's own radius; 0 or absent means the ward uses
    /// the configured range.
    /// </summary>
    public static class AzuWardZdoKeys
    {
        public const string wardRadius = "wardRadius";
        public const string wardRadiusMini = "wardRadiusMini";
    }
}
