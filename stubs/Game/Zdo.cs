// Plain stand-in for the game's data layer (ZDO, ZDOID, ZDOMan, ZPackage), written from the
// plug-in's calls: a ZDO stores keyed values for real, ZDOMan creates, finds and destroys them,
// ZPackage really writes and reads.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

public partial struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0U);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool IsNone() => UserID == 0L && ID == 0U;
    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public bool Equals(ZDOID other) => this == other;
    public override bool Equals(object obj) => obj is ZDOID other && this == other;
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public override string ToString() => UserID + ":" + ID;
}

public partial struct Vector2s : IEquatable<Vector2s>
{
    public int x;
    public int y;

    public Vector2s(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public static bool operator ==(Vector2s a, Vector2s b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2s a, Vector2s b) => !(a == b);
    public bool Equals(Vector2s other) => this == other;
    public override bool Equals(object obj) => obj is Vector2s other && this == other;
    public override int GetHashCode() => HashCode.Combine(x, y);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public static partial class StringExtensionMethods
{
    /// <summary>A hash that stays the same from run to run, as saved keys need.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash1 = 5381;
            int hash2 = hash1;
            for (int i = 0; i < str.Length && str[i] != '\0'; i += 2)
            {
                hash1 = ((hash1 << 5) + hash1) ^ str[i];
                if (i == str.Length - 1 || str[i + 1] == '\0') break;
                hash2 = ((hash2 << 5) + hash2) ^ str[i + 1];
            }
            int hash = hash1 + hash2 * 1566083941;
            // The game's hash only returns the number. This stub also records each string under
            // its hash, the first string seen for it, so a hash can be turned back into the name
            // it came from.
            Hashed.TryAdd(hash, str);
            return hash;
        }
    }

    /// <summary>Every string hashed so far, by its hash: the host names a ZDO's keys with it.</summary>
    public static readonly System.Collections.Concurrent.ConcurrentDictionary<int, string> Hashed =
        new System.Collections.Concurrent.ConcurrentDictionary<int, string>();
}

public static partial class ZDOExtraData
{
    public enum ConnectionType : byte { None, Portal, SyncTransform, Spawned }
    public enum Type { Float, Vec3, Quat, Int, Long, String, ByteArray }

    /// <summary>The ids of the ZDOs that hold a value of this kind under the hash.</summary>
    public static List<ZDOID> GetAllZDOIDsWithHash(Type type, int hash)
    {
        var ids = new List<ZDOID>();
        if (ZDOMan.instance == null) return ids;
        foreach (var zdo in ZDOMan.instance.All)
        {
            if (zdo.Values.Any(v => v.Key == hash && KindOf(v.Value) == type)) ids.Add(zdo.m_uid);
        }
        return ids;
    }

    private static Type? KindOf(object value) => value switch
    {
        float _ => Type.Float,
        Vector3 _ => Type.Vec3,
        Quaternion _ => Type.Quat,
        int _ => Type.Int,
        long _ => Type.Long,
        string _ => Type.String,
        byte[] _ => Type.ByteArray,
        _ => null,
    };
}

public partial class ZDO
{
    /// <summary>
    /// Every kind of value shares this one table per hash, so storing a float under a hash that
    /// holds an int replaces the int, and reading it back with the other kind gives the default.
    /// The game keeps a separate table for each kind of value, so the same hash can hold one value
    /// of each kind.
    /// </summary>
    private readonly Dictionary<int, object> _values = new Dictionary<int, object>();
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> _connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();
    private Vector3 _position;
    private Quaternion _rotation = Quaternion.identity;
    private long _owner;
    private int _prefab;

    public ZDOID m_uid;
    public float m_tempSortValue;

    public uint DataRevision { get; set; }
    public bool Persistent { get; set; } = true;
    public bool Created { get; set; }

    internal bool Destroyed;

    public bool IsValid() => !Destroyed;

    public int GetPrefab() => _prefab;
    public void SetPrefab(int prefab) => _prefab = prefab;

    public Vector3 GetPosition() => _position;
    public void SetPosition(Vector3 position) => _position = position;
    public Quaternion GetRotation() => _rotation;
    public void SetRotation(Quaternion rotation) => _rotation = rotation;

    public long GetOwner() => _owner;
    public bool HasOwner() => _owner != 0L;
    public bool IsOwner() => _owner == ZDOMan.GetSessionID();
    public void SetOwner(long uid) => _owner = uid;

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) =>
        _connections.TryGetValue(type, out var id) ? id : ZDOID.None;

    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target) => _connections[type] = target;

    private void Put(int hash, object value)
    {
        if (_values.TryGetValue(hash, out var old) && Same(old, value)) return;
        _values[hash] = value;
        DataRevision++;
        ZDOMan.instance?.ClientChanged(m_uid);
    }

    private static bool Same(object a, object b) =>
        a is byte[] x && b is byte[] y ? x.SequenceEqual(y) : Equals(a, b);

    private T Take<T>(int hash, T defaultValue) => _values.TryGetValue(hash, out var v) && v is T t ? t : defaultValue;

    public void Set(int hash, int value) => Put(hash, value);
    public void Set(int hash, int value, bool okForNotOwner) => Put(hash, value);
    public void Set(int hash, float value) => Put(hash, value);
    public void Set(int hash, long value) => Put(hash, value);
    public void Set(int hash, bool value) => Put(hash, value ? 1 : 0);
    public void Set(int hash, string value) => Put(hash, value ?? string.Empty);
    public void Set(int hash, Vector3 value) => Put(hash, value);
    public void Set(int hash, Quaternion value) => Put(hash, value);
    public void Set(int hash, byte[] value) => Put(hash, value);
    public void Set(int hash, ZDOID value)
    {
        // The id's two halves go under hash and hash + 1. The game stores them under the hashes of
        // the name with "_u" and "_i" appended, so these keys do not match the game's keys for the
        // same name.
        Put(hash, value.UserID);
        Put(hash + 1, (long)value.ID);
    }

    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, ZDOID value) => Set(name.GetStableHashCode(), value);

    public int GetInt(int hash, int defaultValue = 0) => Take(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Take(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Take(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Take(hash, defaultValue ? 1 : 0) != 0;
    public string GetString(int hash, string defaultValue = "") => Take(hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Take(hash, defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => Take(hash, defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Take(hash, defaultValue);
    public ZDOID GetZDOID(int hash)
    {
        long user = GetLong(hash);
        long id = GetLong(hash + 1);
        return user == 0L && id == 0L ? ZDOID.None : new ZDOID(user, (uint)id);
    }

    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
    public ZDOID GetZDOID(string name) => GetZDOID(name.GetStableHashCode());

    /// <summary>The keyed values, for the host's own inspection.</summary>
    public IEnumerable<KeyValuePair<int, object>> Values => _values;
}

public partial class ZDOMan
{
    public static ZDOMan instance;
    private static long _sessionId;
    private readonly Dictionary<ZDOID, ZDO> _objects = new Dictionary<ZDOID, ZDO>();
    private uint _nextId = 1;

    public Action<ZDO> m_onZDODestroyed;

    /// <summary>A world's manager; a world loaded again holds the records the last one saved.</summary>
    public ZDOMan(long sessionId, ZDOMan saved = null)
    {
        _sessionId = sessionId;
        if (saved != null) { _objects = saved._objects; _nextId = saved._nextId; }
        instance = this;
    }

    public static long GetSessionID() => _sessionId;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(_sessionId, _nextId++), Created = true };
        zdo.SetPosition(position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(_sessionId);
        _objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && _objects.TryGetValue(id, out var zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        // There is no owner check here, and no message goes to other peers: any ZDO leaves the
        // table at once. The game's DestroyZDO does nothing for a ZDO this peer does not own.
        if (zdo == null || zdo.Destroyed) return;
        // Those who listen still find it valid and listed.
        m_onZDODestroyed?.Invoke(zdo);
        _objects.Remove(zdo.m_uid);
        zdo.Destroyed = true;
    }

    /// <summary>
    /// Walks the ZDOs of one prefab a slice per call; true once all were handed over.
    /// </summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        // Here index counts ZDOs of the prefab in order of their ID numbers. In the game it counts
        // sectors, so the two values mean different things, and a caller should pass back only the
        // index this method returned.
        var all = _objects.Values.Where(z => z.GetPrefab() == hash).OrderBy(z => z.m_uid.ID).ToList();
        const int Slice = 400;
        int end = Math.Min(all.Count, index + Slice);
        for (; index < end; index++) zdos.Add(all[index]);
        return index >= all.Count;
    }

    public IEnumerable<ZDO> All => _objects.Values;
}

public partial class ZPackage
{
    private MemoryStream _stream = new MemoryStream();
    private BinaryWriter _writer;
    private BinaryReader _reader;

    public ZPackage()
    {
        _writer = new BinaryWriter(_stream);
        _reader = new BinaryReader(_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        _writer.Write(data);
        _stream.Position = 0;
    }

    public ZPackage(string base64) : this(Convert.FromBase64String(base64 ?? string.Empty)) { }

    public void Write(int data) => _writer.Write(data);
    public void Write(uint data) => _writer.Write(data);
    public void Write(long data) => _writer.Write(data);
    public void Write(float data) => _writer.Write(data);
    public void Write(double data) => _writer.Write(data);
    public void Write(bool data) => _writer.Write(data);
    public void Write(byte data) => _writer.Write(data);
    public void Write(string data) => _writer.Write(data ?? string.Empty);

    public void Write(byte[] data)
    {
        _writer.Write(data.Length);
        _writer.Write(data);
    }

    public void Write(ZPackage pkg) => Write(pkg.GetArray());

    public void Write(Vector3 v)
    {
        _writer.Write(v.x);
        _writer.Write(v.y);
        _writer.Write(v.z);
    }

    public void Write(Quaternion q)
    {
        _writer.Write(q.x);
        _writer.Write(q.y);
        _writer.Write(q.z);
        _writer.Write(q.w);
    }

    public void Write(ZDOID id)
    {
        _writer.Write(id.UserID);
        _writer.Write(id.ID);
    }

    public int ReadInt() => _reader.ReadInt32();
    public uint ReadUInt() => _reader.ReadUInt32();
    public long ReadLong() => _reader.ReadInt64();
    public float ReadSingle() => _reader.ReadSingle();
    public double ReadDouble() => _reader.ReadDouble();
    public bool ReadBool() => _reader.ReadBoolean();
    public byte ReadByte() => _reader.ReadByte();
    public string ReadString() => _reader.ReadString();
    public byte[] ReadByteArray() => _reader.ReadBytes(_reader.ReadInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public Vector3 ReadVector3() => new Vector3(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(_reader.ReadInt64(), _reader.ReadUInt32());

    public byte[] GetArray()
    {
        _writer.Flush();
        return _stream.ToArray();
    }

    public string GetBase64() => Convert.ToBase64String(GetArray());
    public int GetPos() => (int)_stream.Position;
    public void SetPos(int pos) => _stream.Position = pos;
    public int Size() => (int)_stream.Length;
}
