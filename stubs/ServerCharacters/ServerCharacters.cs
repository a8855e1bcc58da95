// Stand-in for the ServerCharacters mod, which keeps the players' characters on the server: the
// folder of the saved characters, its cache of loaded profiles, and the skill raise.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ServerCharacters
{
    public static class Utils
    {
        /// <summary>Where the server keeps the Steam_&lt;id&gt;_&lt;name&gt;.fch saves; set by the host.</summary>
        public static string CharacterSavePath { get; set; }

        public static class Cache
        {
            public static readonly Dictionary<ProfileName, byte[]> profiles = new Dictionary<ProfileName, byte[]>();
        }
    }

    public struct ProfileName
    {
        public string id;
        public string name;
    }

    public static class ServerSide
    {
        /// <summary>Skill levels set for online players, by player name and skill.</summary>
        public static readonly Dictionary<string, Dictionary<string, int>> RaisedSkills = new Dictionary<string, Dictionary<string, int>>();

        /// <summary>Sets an online player's skill to a level; the mod sends it to that player's client.</summary>
        public static void onRaiseSkill(ZRpc rpc, string skill, int level, string playerName, string mode)
        {
            var peer = ZNet.instance?.m_peers.FirstOrDefault(p => p.m_playerName == playerName);
            if (peer == null) return;
            if (!RaisedSkills.TryGetValue(playerName, out var skills)) RaisedSkills[playerName] = skills = new Dictionary<string, int>();
            skills[skill] = level;
            peer.m_rpc.Invoke("ServerCharacters RaiseSkill", skill, level.ToString(CultureInfo.InvariantCulture), mode);
        }
    }
}
