// Stand-in for Photon's server, in this process: rooms with actors and their user ids, inactive
// slots that expire after PlayerTtl, room properties, and the cache of instantiations and buffered
// RPCs that it replays to a client that joins. Actors without a client are the host's simulated
// players. Return codes are Photon's.
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using UnityEngine;

namespace Photon.Realtime
{
    public static class PhotonServer
    {
        public class Actor
        {
            public int Nr;
            public string UserId;
            public bool Inactive;
            public float LeftAt;
            public LoadBalancingClient Client;
        }

        public class ServerRoom
        {
            public RoomOptions Options;
            public readonly List<Actor> Actors = new List<Actor>();
            public readonly Hashtable Props = new Hashtable();
            public readonly List<EventData> Cache = new List<EventData>();
            public int LastActor;
        }

        public const short NoSuchRoom = 32758, InactiveSlotFound = 32749, NoSlotToRejoin = 32748, RoomExists = 32766;

        /// <summary>Whether clients reach the server.</summary>
        public static bool NetworkOn = true;
        public static readonly Dictionary<string, ServerRoom> Rooms = new Dictionary<string, ServerRoom>();

        public static string Message(short code) => code switch
        {
            NoSuchRoom => "Game does not exist",
            InactiveSlotFound => "Found inactive UserId",
            NoSlotToRejoin => "UserId not found in room",
            _ => "Game already exists",
        };

        public static short Create(string room, RoomOptions options)
        {
            if (Rooms.ContainsKey(room)) return RoomExists;
            Rooms[room] = new ServerRoom { Options = options };
            return 0;
        }

        /// <summary>A join gets a new actor unless its user id already holds a slot; a rejoin
        /// takes back an inactive slot. A null user id is made up.</summary>
        public static short Join(string room, string userId, LoadBalancingClient client, bool rejoin, out Actor actor)
        {
            actor = null;
            if (!Rooms.TryGetValue(room, out ServerRoom r)) return NoSuchRoom;
            Actor a = r.Actors.FirstOrDefault(x => x.UserId == userId);
            if (!rejoin && a != null) return InactiveSlotFound;
            if (rejoin && (a == null || !a.Inactive)) return NoSlotToRejoin;
            if (a == null) r.Actors.Add(a = new Actor { Nr = ++r.LastActor, UserId = userId ?? "user" + r.LastActor });
            a.Inactive = false;
            a.Client = client;
            actor = a;
            Notify(r, a, c => c.PlayerEntered(a.Nr, a.UserId, rejoin));
            return 0;
        }

        /// <summary>A leave keeps the slot inactive where asked and PlayerTtl allows; a final leave
        /// drops the actor and its cached events, and the room when nobody is left.</summary>
        public static bool Leave(string room, int actor, bool becomeInactive)
        {
            ServerRoom r = Rooms[room];
            Actor a = r.Actors.FirstOrDefault(x => x.Nr == actor);
            if (a == null) return false;
            a.Client = null;
            a.Inactive = becomeInactive && r.Options.PlayerTtl != 0;
            a.LeftAt = Time.unscaledTime;
            if (!a.Inactive)
            {
                r.Actors.Remove(a);
                r.Cache.RemoveAll(e => e.Sender == actor);
                if (r.Actors.Count == 0) Rooms.Remove(room);
            }
            Notify(r, a, c => c.PlayerLeft(a.Nr, a.Inactive));
            return true;
        }

        /// <summary>Inactive slots older than PlayerTtl (negative: kept for good) are dropped.</summary>
        public static void Expire()
        {
            foreach (var room in Rooms.ToList())
                foreach (Actor a in room.Value.Actors.Where(a => a.Inactive && room.Value.Options.PlayerTtl > 0 &&
                             Time.unscaledTime - a.LeftAt >= room.Value.Options.PlayerTtl / 1000f).ToList())
                    Leave(room.Key, a.Nr, false);
        }

        /// <summary>Delivers an event to the clients among the targets (null: everyone), caching it
        /// for later joiners when asked.</summary>
        public static void Raise(string room, int sender, byte code, object content, int[] to, bool cache)
        {
            ServerRoom r = Rooms[room];
            var e = new EventData { Code = code, Sender = sender, CustomData = content };
            if (cache) r.Cache.Add(e);
            foreach (LoadBalancingClient c in r.Actors.Where(a => to == null || to.Contains(a.Nr)).Select(a => a.Client))
                c?.Post(() => c.Receive(e));
        }

        private static void Notify(ServerRoom r, Actor about, System.Action<LoadBalancingClient> message)
        {
            foreach (LoadBalancingClient c in r.Actors.Where(a => a != about).Select(a => a.Client))
                c?.Post(() => message(c));
        }
    }
}
