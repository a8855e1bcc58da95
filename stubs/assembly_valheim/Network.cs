// Stand-in for Valheim's networking (assembly_valheim): the server's ZNet with its peers and its
// admin and ban lists (adminlist.txt, bannedlist.txt in the save folder), sockets, ZRpc, routed
// RPCs and ZPackage. There is no wire: every outgoing call is printed as one line on standard
// output, and the host's part delivers a player's routed call with ZRoutedRpc.Receive.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

public interface ISocket
{
    string GetHostName();
}

/// <summary>A player's connection, named by the SteamID that GetHostName gives.</summary>
public class ZSteamSocket : ISocket
{
    private readonly string _steamId;
    public ZSteamSocket(string steamId) { _steamId = steamId; }
    public string GetHostName() => _steamId;
}

public class ZRpc
{
    private readonly ISocket _socket;
    public ZRpc(ISocket socket) { _socket = socket; }

    public void Invoke(string method, params object[] parameters) =>
        Wire.Print("rpc " + method + " -> " + _socket.GetHostName() + " " + Wire.Describe(parameters));
}

public class ZNetPeer
{
    public ISocket m_socket;
    public ZRpc m_rpc;
    public bool m_server;
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }
}

public class ZNet
{
    public static ZNet instance;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly string _saveFolder;

    public ZNet(string saveFolder)
    {
        _saveFolder = saveFolder;
        Directory.CreateDirectory(saveFolder);
        instance = this;
    }

    public bool IsServer() => true;
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public bool IsAdmin(string hostName) => ReadList("adminlist.txt").Contains(hostName);
    public List<string> Banned => ReadList("bannedlist.txt");

    public void Unban(string user)
    {
        var banned = Banned;
        if (banned.Remove(user)) File.WriteAllLines(Path.Combine(_saveFolder, "bannedlist.txt"), banned);
    }

    /// <summary>One id a line; blank lines and // comments are skipped, as in the game's lists.</summary>
    private List<string> ReadList(string file)
    {
        var path = Path.Combine(_saveFolder, file);
        if (!File.Exists(path)) return new List<string>();
        return File.ReadAllLines(path).Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("//")).ToList();
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;
    private readonly Dictionary<string, Action<long, object>> _handlers = new Dictionary<string, Action<long, object>>();

    public ZRoutedRpc(bool server) { instance = this; }

    public long GetServerPeerID() => ZDOMan.GetSessionID();

    public void Register<T>(string name, Action<long, T> f) => _handlers[name] = (sender, arg) => f(sender, (T)arg);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        var target = targetPeerID == Everybody ? "everybody" : ZNet.instance?.GetPeer(targetPeerID)?.m_socket.GetHostName() ?? targetPeerID.ToString(CultureInfo.InvariantCulture);
        Wire.Print("routed " + methodName + " -> " + target + (targetZDO == ZDOID.None ? "" : " zdo " + targetZDO) + " " + Wire.Describe(parameters));
    }

    /// <summary>
    /// A player's routed call reaching the server (the host's part calls it on the game thread).
    /// False when no handler is registered under that name.
    /// </summary>
    public bool Receive(long sender, string methodName, object argument)
    {
        if (!_handlers.TryGetValue(methodName, out var handler)) return false;
        handler(sender, argument);
        return true;
    }
}

/// <summary>
/// Values written in order and read back in the same order. Each value carries a one-letter type
/// tag (i int, l long, f float, b bool, s string, z ZDOID, v Vector3), so a read of the wrong
/// type fails, and ToString lists the values as "tag:value" texts, the form Parse takes back.
/// </summary>
public class ZPackage
{
    private readonly MemoryStream _stream;
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        _stream = new MemoryStream();
        _stream.Write(data, 0, data.Length);
        _stream.Position = 0;
        _writer = new BinaryWriter(_stream, Encoding.UTF8);
        _reader = new BinaryReader(_stream, Encoding.UTF8);
    }

    public byte[] GetArray() => _stream.ToArray();

    public void Write(int value) { Tag('i'); _writer.Write(value); }
    public void Write(long value) { Tag('l'); _writer.Write(value); }
    public void Write(float value) { Tag('f'); _writer.Write(value); }
    public void Write(bool value) { Tag('b'); _writer.Write(value); }
    public void Write(string value) { Tag('s'); _writer.Write(value ?? ""); }
    public void Write(ZDOID value) { Tag('z'); _writer.Write(value.UserID); _writer.Write(value.ID); }
    public void Write(Vector3 value) { Tag('v'); _writer.Write(value.x); _writer.Write(value.y); _writer.Write(value.z); }

    public int ReadInt() { Expect('i'); return _reader.ReadInt32(); }
    public long ReadLong() { Expect('l'); return _reader.ReadInt64(); }
    public float ReadSingle() { Expect('f'); return _reader.ReadSingle(); }
    public bool ReadBool() { Expect('b'); return _reader.ReadBoolean(); }
    public string ReadString() { Expect('s'); return _reader.ReadString(); }
    public ZDOID ReadZDOID() { Expect('z'); return new ZDOID(_reader.ReadInt64(), _reader.ReadUInt32()); }
    public Vector3 ReadVector3() { Expect('v'); return new Vector3(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle()); }

    private void Tag(char tag)
    {
        _stream.Seek(0, SeekOrigin.End);
        _writer.Write((byte)tag);
    }

    private void Expect(char tag)
    {
        int found = _stream.ReadByte();
        if (found != tag) throw new InvalidDataException("ZPackage: expected '" + tag + "', found " + (found < 0 ? "end of package" : "'" + (char)found + "'"));
    }

    /// <summary>Builds a package from "tag:value" texts, e.g. i:3, s:text, z:1:2, v:1,0,2, b:true.</summary>
    public static ZPackage Parse(IEnumerable<string> values)
    {
        var package = new ZPackage();
        foreach (var token in values)
        {
            string value = token.Length >= 2 && token[1] == ':' ? token.Substring(2) : throw new FormatException("Expected tag:value, got " + token);
            string[] parts = value.Split(',', ':');
            switch (token[0])
            {
                case 'i': package.Write(int.Parse(value, CultureInfo.InvariantCulture)); break;
                case 'l': package.Write(long.Parse(value, CultureInfo.InvariantCulture)); break;
                case 'f': package.Write(float.Parse(value, CultureInfo.InvariantCulture)); break;
                case 'b': package.Write(bool.Parse(value)); break;
                case 's': package.Write(value); break;
                case 'z': package.Write(new ZDOID(long.Parse(parts[0], CultureInfo.InvariantCulture), uint.Parse(parts[1], CultureInfo.InvariantCulture))); break;
                case 'v': package.Write(new Vector3(float.Parse(parts[0], CultureInfo.InvariantCulture), float.Parse(parts[1], CultureInfo.InvariantCulture), float.Parse(parts[2], CultureInfo.InvariantCulture))); break;
                default: throw new FormatException("Unknown tag in " + token);
            }
        }
        return new ZPackage(package.GetArray()); // as it arrives: read from the start
    }

    public override string ToString()
    {
        var copy = new ZPackage(GetArray());
        var values = new List<string>();
        for (int tag = copy._stream.ReadByte(); tag >= 0; tag = copy._stream.ReadByte())
        {
            copy._stream.Position--;
            switch ((char)tag)
            {
                case 'i': values.Add("i:" + copy.ReadInt().ToString(CultureInfo.InvariantCulture)); break;
                case 'l': values.Add("l:" + copy.ReadLong().ToString(CultureInfo.InvariantCulture)); break;
                case 'f': values.Add("f:" + copy.ReadSingle().ToString(CultureInfo.InvariantCulture)); break;
                case 'b': values.Add("b:" + (copy.ReadBool() ? "true" : "false")); break;
                case 's': values.Add("s:" + copy.ReadString()); break;
                case 'z': var id = copy.ReadZDOID(); values.Add("z:" + id.UserID + ":" + id.ID); break;
                default: var v = copy.ReadVector3(); values.Add(string.Format(CultureInfo.InvariantCulture, "v:{0},{1},{2}", v.x, v.y, v.z)); break;
            }
        }
        return "[" + string.Join(",", values.Select(Wire.Quote)) + "]";
    }
}

/// <summary>Standard output, where this stand-in shows what would go over the network.</summary>
internal static class Wire
{
    private static readonly object Lock = new object();

    internal static void Print(string line)
    {
        lock (Lock) Console.Out.WriteLine(line);
    }

    internal static string Describe(object[] parameters) =>
        "[" + string.Join(",", parameters.Select(p => p is string s ? Quote(s) : Convert.ToString(p, CultureInfo.InvariantCulture))) + "]";

    internal static string Quote(string text)
    {
        var quoted = new StringBuilder("\"");
        foreach (char c in text)
        {
            if (c == '"' || c == '\\') quoted.Append('\\').Append(c);
            else if (c == '\n') quoted.Append("\\n");
            else if (c < ' ') quoted.Append("\\u").Append(((int)c).ToString("x4"));
            else quoted.Append(c);
        }
        return quoted.Append('"').ToString();
    }
}
