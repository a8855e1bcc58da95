// Stand-in for Valheim's world objects (assembly_valheim): ZDOs holding values by a stable hash
// of their key, the ZDOMan object table, the prefab scene, ObjectDB, items, creatures, the
// player's skills, localization read from localization.tsv, and the chat types.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>The texts hashed so far, so that printed ZDOs show their keys by name.</summary>
    internal static readonly ConcurrentDictionary<int, string> Names = new ConcurrentDictionary<int, string>();

    /// <summary>FNV-1a over the UTF-16 code units: the same number on every run and machine.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            // FNV-1a gives other numbers than the game's own GetStableHashCode, so a hash made
            // here does not match one the game made for the same text. Recording each text in
            // Names is also done only here.
            uint hash = 2166136261;
            foreach (char c in str) hash = (hash ^ c) * 16777619;
            Names[(int)hash] = str;
            return (int)hash;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public long UserID { get; }
    public uint ID { get; }
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_quality = "quality".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
}

public class ZDO
{
    public enum ObjectType
    {
        Default,
        Prioritized,
        Solid,
        Terrain
    }

    public ZDOID m_uid;
    public Vector3 m_position;
    private int _prefab;
    private long _owner;
    private Quaternion _rotation = Quaternion.identity;
    private readonly Dictionary<int, object> _values = new Dictionary<int, object>();

    public bool Persistent { get; set; }
    public bool Distant { get; set; }
    public ObjectType Type { get; set; }

    public int GetPrefab() => _prefab;
    public void SetPrefab(int prefab) => _prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;
    public Quaternion GetRotation() => _rotation;
    public void SetRotation(Quaternion rotation) => _rotation = rotation;
    public long GetOwner() => _owner;
    public void SetOwner(long uid) => _owner = uid;

    public void Set(int hash, int value) => _values[hash] = value;
    public void Set(int hash, float value) => _values[hash] = value;
    public void Set(int hash, string value) => _values[hash] = value;
    public void Set(int hash, bool value) => _values[hash] = value ? 1 : 0;
    public void Set(int hash, Vector3 value) => _values[hash] = value;
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);

    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => _values.TryGetValue(hash, out var v) && v is int i ? i != 0 : defaultValue;
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);

    private T Get<T>(int hash, T defaultValue) => _values.TryGetValue(hash, out var v) && v is T t ? t : defaultValue;

    public override string ToString()
    {
        var prefab = ZNetScene.instance?.GetPrefab(_prefab)?.name ?? _prefab.ToString(CultureInfo.InvariantCulture);
        var values = _values.Select(v => (StringExtensionMethods.Names.TryGetValue(v.Key, out var n) ? n : v.Key.ToString(CultureInfo.InvariantCulture)) + "=" + Convert.ToString(v.Value, CultureInfo.InvariantCulture));
        return m_uid + " " + prefab + " at " + m_position + " {" + string.Join(", ", values) + "}";
    }
}

public class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint _nextUid = 1;

    public ZDOMan(long sessionID)
    {
        s_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(s_sessionID, _nextUid++), m_position = position };
        zdo.SetPrefab(prefabHash);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id != ZDOID.None && m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;

    /// <summary>
    /// This only drops the object from the table, whereas the game's DestroyZDO also queues the
    /// removal to be sent to the peers.
    /// </summary>
    public void DestroyZDO(ZDO zdo) => m_objectsByID.Remove(zdo.m_uid);

    /// <summary>Sends the object to every peer now; here, printed as one line.</summary>
    public void ForceSendZDO(ZDOID id)
    {
        var zdo = GetZDO(id);
        if (zdo != null) Wire.Print("zdo -> everybody " + zdo);
    }
}

public class ZNetScene
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    public ZNetScene() { instance = this; }

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p.name == name);
    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(p => p.name.GetStableHashCode() == hash);

    /// <summary>
    /// The live object of a ZDO. This stand-in loads no areas, so no ZDO has one and the callers
    /// work on the ZDO alone.
    /// </summary>
    public GameObject FindInstance(ZDOID id) => null;
}

public class ZNetView : MonoBehaviour
{
    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public bool m_syncInitialScale;
}

public class ObjectDB
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    public ObjectDB() { instance = this; }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;

        public class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
        }
    }
}

public class Character : MonoBehaviour
{
    public string m_name = "";
}

public class Humanoid : Character
{
}

public class Player : Humanoid
{
}

public class Skills : MonoBehaviour
{
    public List<SkillDef> m_skills = new List<SkillDef>();

    public enum SkillType
    {
        None,
        Swords,
        Knives,
        Clubs,
        Axes,
        Bows,
        WoodCutting,
        Run
    }

    public class SkillDef
    {
        public SkillType m_skill;
        public Sprite m_icon;
        public string m_description = "";
    }
}

/// <summary>Texts by "$key", one language a column of localization.tsv beside this assembly.</summary>
public class Localization
{
    public static Localization instance;
    private readonly Dictionary<string, string> _words = new Dictionary<string, string>();

    private Localization() { }

    public static void Initialize()
    {
        instance = new Localization();
        instance.SetupLanguage("English");
    }

    public bool SetupLanguage(string language)
    {
        var lines = File.ReadAllLines(Path.Combine(Path.GetDirectoryName(typeof(Localization).Assembly.Location), "localization.tsv"));
        int column = Array.IndexOf(lines[0].Split('\t'), language);
        if (column < 1) return false;
        _words.Clear();
        foreach (var fields in lines.Skip(1).Select(l => l.Split('\t')).Where(f => f.Length > column))
            _words[fields[0]] = fields[column];
        return true;
    }

    /// <summary>Each $word becomes its text, or [word] where the language has none.</summary>
    public string Localize(string text) =>
        Regex.Replace(text ?? "", @"\$(\w+)", m => _words.TryGetValue(m.Groups[1].Value, out var word) ? word : "[" + m.Groups[1].Value + "]");
}

public class UserInfo
{
    public string Name;
    public static UserInfo GetLocalUser() => new UserInfo { Name = Environment.MachineName };
    public override string ToString() => Name;
}

public class Talker : MonoBehaviour
{
    public enum Type
    {
        Whisper,
        Normal,
        Shout,
        Ping
    }
}
