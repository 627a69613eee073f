// Stand-in for Photon's ExitGames types (none is served).
using System.Collections.Generic;

namespace ExitGames.Client.Photon;

public class Hashtable : Dictionary<object, object> { }

public class EventData
{
    public byte Code;
    public int Sender;
    public object CustomData;
}

public struct SendOptions
{
    public static readonly SendOptions SendReliable;
}
