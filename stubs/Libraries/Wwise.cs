// Stand-in for the Wwise sound engine: a device stand-in that hands out playing ids for posted events once a bank is loaded.
using UnityEngine;

public static partial class AkSoundEngine { }
public partial class AkGameObj : MonoBehaviour { }
public enum AKRESULT { AK_NotImplemented = 0, AK_Success = 1, AK_Fail = 2 }
public enum AkCallbackType : uint { AK_EndOfEvent = 1, AK_EnableGetSourcePlayPosition = 0x100000 }
