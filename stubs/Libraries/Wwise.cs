// Stand-in for the Wwise sound engine: a device stand-in that hands out playing ids for posted events once a bank is loaded.
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public static partial class AkSoundEngine
{
    /// <summary>One PostEvent call: what was posted, on what, the id it got (0 = refused), and when.</summary>
    public sealed class PostedEvent
    {
        public string eventName; public GameObject gameObject; public uint playingId; public float time;
        public bool stopped; public AkCallbackType flags; public AkEventCallback callback; public object cookie;
        public bool Playing => playingId != 0 && !stopped && gameObject;
    }
    /// <summary>Every event posted so far, in order; the host and tests read it.</summary>
    public static readonly List<PostedEvent> Posted = new List<PostedEvent>();
    static readonly Dictionary<uint, PostedEvent> byId = new Dictionary<uint, PostedEvent>();
    static readonly List<byte[]> banks = new List<byte[]>();
    static uint nextId = 1;

    /// <summary>A bank must carry the BKHD header; the device keeps it and gives it an id.</summary>
    public static AKRESULT LoadBank(byte[] data, out uint bankId)
    {
        bankId = 0;
        if (data == null || data.Length < 4 || Encoding.ASCII.GetString(data, 0, 4) != "BKHD") return AKRESULT.AK_Fail;
        banks.Add(data);
        bankId = (uint)banks.Count;
        return AKRESULT.AK_Success;
    }

    public static uint PostEvent(string eventName, GameObject gameObject) => PostEvent(eventName, gameObject, 0u, null, null);
    public static uint PostEvent(string eventName, GameObject gameObject, uint flags, AkEventCallback callback, object cookie)
    {
        uint id = banks.Count > 0 && gameObject && !string.IsNullOrEmpty(eventName) ? nextId++ : 0u;
        var e = new PostedEvent { eventName = eventName, gameObject = gameObject, playingId = id, time = Time.time, flags = (AkCallbackType)flags, callback = callback, cookie = cookie };
        Posted.Add(e);
        if (id != 0) byId[id] = e;
        return id;
    }

    public static void StopPlayingID(uint playingId, int transitionDuration)
    {
        if (!byId.TryGetValue(playingId, out var e) || e.stopped) return;
        e.stopped = true;
        byId.Remove(playingId);
        if ((e.flags & AkCallbackType.AK_EndOfEvent) != 0) e.callback?.Invoke(e.cookie, AkCallbackType.AK_EndOfEvent, null);
    }

    /// <summary>While the id plays (not stopped, its object alive): the milliseconds since it was posted.</summary>
    public static AKRESULT GetSourcePlayPosition(uint playingId, out int position, bool extrapolate)
    {
        position = 0;
        // Only events posted with AK_EnableGetSourcePlayPosition report a position.
        if (!byId.TryGetValue(playingId, out var e) || !e.Playing || (e.flags & AkCallbackType.AK_EnableGetSourcePlayPosition) == 0) return AKRESULT.AK_Fail;
        position = Mathf.RoundToInt((Time.time - e.time) * 1000f);
        return AKRESULT.AK_Success;
    }
}
public delegate void AkEventCallback(object cookie, AkCallbackType type, object info);
public partial class AkGameObj : MonoBehaviour { }
public enum AKRESULT { AK_NotImplemented = 0, AK_Success = 1, AK_Fail = 2 }
public enum AkCallbackType : uint { AK_EndOfEvent = 1, AK_EnableGetSourcePlayPosition = 0x100000 }
