/*
 * Writes a config file for a test, first creating any missing parent folders.
 */
using System.IO;

namespace Valhalla_Server_Shop.Tests
{
    internal static class ShopFiles
    {
        public static void Write(World world, string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, text);
        }
    }
}
