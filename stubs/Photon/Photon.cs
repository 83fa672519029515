// Stand-in for Photon PUN (Photon.Pun, Photon.Realtime): the players of one room live in this
// process and share one scene. PhotonView.RPC runs the named [PunRPC] method here, as the receiving
// peer would, with PhotonMessageInfo.Sender set to the sending player; while it runs, LocalPlayer
// is the receiving player, so a call aimed at the master sees IsMasterClient true. Buffered calls
// are kept. Each client keeps its own copy of the state of a networked behaviour (one with [PunRPC]
// methods): the fields are swapped in while code runs as that client, and such a behaviour's frame
// messages run once for each client.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Realtime
{
    public class Player
    {
        public Player(int actorNumber) { ActorNumber = actorNumber; NickName = "Player " + actorNumber; }
        public int ActorNumber { get; }
        public string NickName { get; set; }
        public override string ToString() => NickName;
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered }

    [AttributeUsage(AttributeTargets.Method)] public sealed class PunRPC : Attribute { }

    public struct PhotonMessageInfo
    {
        public PhotonMessageInfo(Player sender, PhotonView view) { Sender = sender; photonView = view; }
        public Player Sender { get; }
        public PhotonView photonView { get; }
    }

    public static class PhotonNetwork
    {
        private static Player[] players = Array.Empty<Player>();
        private static int lastViewId;
        internal static readonly Dictionary<int, PhotonView> views = new();
        /// <summary>The buffered calls, in the order they were sent.</summary>
        public static readonly List<(PhotonView View, string Method, Player Sender, object[] Parameters)> Buffered = new();

        public static bool InRoom => players.Length > 1;
        public static Player LocalPlayer { get; private set; }
        public static Player MasterClient => players.FirstOrDefault();
        public static bool IsMasterClient => !InRoom || LocalPlayer == MasterClient;
        public static Player[] PlayerList => players.ToArray();

        /// <summary>Stand-in control: a room of this many players, the first hosting and local.</summary>
        public static void SetPlayers(int count)
        {
            players = Enumerable.Range(1, Math.Max(1, count)).Select(n => new Player(n)).ToArray();
            LocalPlayer = players[0];
            Buffered.Clear();
            ClientState.Reset(LocalPlayer);
            Engine.CurrentClient = () => InRoom ? LocalPlayer : null;
            Engine.RunAsClient = (client, action) => RunAs((Player)client, action);
            Engine.RunOnClients = (behaviour, message) =>
            {
                if (!InRoom || !ClientState.Tracked(behaviour)) return false;
                foreach (Player player in players) RunAs(player, message);
                return true;
            };
        }

        /// <summary>Stand-in control: runs the action on that player's client.</summary>
        public static void RunAs(Player player, Action action)
        {
            Player previous = LocalPlayer;
            LocalPlayer = player;
            ClientState.Show(player);
            try { action(); }
            finally { LocalPlayer = previous; ClientState.Show(previous); }
        }

        public static bool AllocateViewID(PhotonView view)
        {
            view.ViewID = ++lastViewId;
            views[view.ViewID] = view;
            ClientState.Track(view);
            return true;
        }
    }

    /// <summary>Each client's own copy of the fields of the networked behaviours.</summary>
    internal static class ClientState
    {
        private static readonly Dictionary<Type, FieldInfo[]> fieldsOf = new();
        private static readonly List<(MonoBehaviour Behaviour, object[] Spawned, Dictionary<Player, object[]> Clients)> tracked = new();
        private static readonly HashSet<Behaviour> trackedSet = new();
        private static Player shown;

        internal static void Reset(Player host) { tracked.Clear(); trackedSet.Clear(); shown = host; }

        internal static bool Tracked(Behaviour behaviour) => trackedSet.Contains(behaviour);

        private static FieldInfo[] Fields(Type type)
        {
            if (fieldsOf.TryGetValue(type, out FieldInfo[] fields)) return fields;
            var found = new List<FieldInfo>();
            for (Type t = type; t != typeof(MonoBehaviour); t = t.BaseType)
                found.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(f => !f.IsInitOnly));
            bool networked = type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Any(m => m.IsDefined(typeof(PunRPC), false));
            return fieldsOf[type] = networked ? found.ToArray() : null;
        }

        private static object[] Read(MonoBehaviour b) => Fields(b.GetType()).Select(f => f.GetValue(b)).ToArray();

        private static void Write(MonoBehaviour b, object[] values)
        {
            FieldInfo[] fields = Fields(b.GetType());
            for (int i = 0; i < fields.Length; i++) fields[i].SetValue(b, values[i]);
        }

        /// <summary>A spawned object's networked behaviours: every client starts from this state.</summary>
        internal static void Track(PhotonView view)
        {
            foreach (MonoBehaviour b in view.GetComponents<MonoBehaviour>())
                if (b is not PhotonView && Fields(b.GetType()) != null && trackedSet.Add(b))
                    tracked.Add((b, Read(b), new Dictionary<Player, object[]>()));
        }

        /// <summary>Swaps in that player's copy of every networked behaviour's state.</summary>
        internal static void Show(Player player)
        {
            if (player == null || player == shown) return;
            tracked.RemoveAll(t => !t.Behaviour && trackedSet.Remove(t.Behaviour));
            foreach (var (behaviour, spawned, clients) in tracked)
            {
                if (shown != null) clients[shown] = Read(behaviour);
                Write(behaviour, clients.TryGetValue(player, out object[] state) ? state : spawned);
            }
            shown = player;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        private int viewId;
        public int ViewID
        {
            get => viewId;
            set { viewId = value; if (value != 0) PhotonNetwork.views[value] = this; }
        }
        public Player Owner { get; set; }
        public object[] InstantiationData { get; set; }
        public List<Component> ObservedComponents = new();

        public static PhotonView Find(int viewID) =>
            PhotonNetwork.views.TryGetValue(viewID, out PhotonView view) && view ? view : null;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            Player sender = PhotonNetwork.LocalPlayer;
            if (target is RpcTarget.AllBuffered or RpcTarget.OthersBuffered)
                PhotonNetwork.Buffered.Add((this, methodName, sender, parameters));
            IEnumerable<Player> receivers = !PhotonNetwork.InRoom
                ? target is RpcTarget.Others or RpcTarget.OthersBuffered ? Array.Empty<Player>() : new[] { sender }
                : target switch
                {
                    RpcTarget.MasterClient => new[] { PhotonNetwork.MasterClient },
                    RpcTarget.Others or RpcTarget.OthersBuffered => PhotonNetwork.PlayerList.Where(p => p != sender),
                    _ => PhotonNetwork.PlayerList,
                };
            foreach (Player receiver in receivers.ToArray()) Deliver(methodName, sender, receiver, parameters);
        }

        public void RPC(string methodName, Player targetPlayer, params object[] parameters) =>
            Deliver(methodName, PhotonNetwork.LocalPlayer, targetPlayer, parameters);

        private void Deliver(string methodName, Player sender, Player receiver, object[] parameters)
        {
            if (!this) return;
            foreach (MonoBehaviour component in GetComponents<MonoBehaviour>())
            {
                MethodInfo method = component.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(m => m.Name == methodName && m.IsDefined(typeof(PunRPC)));
                if (method == null) continue;
                ParameterInfo[] declared = method.GetParameters();
                object[] arguments = parameters ?? Array.Empty<object>();
                if (declared.Length == arguments.Length + 1 && declared[^1].ParameterType == typeof(PhotonMessageInfo))
                    arguments = arguments.Append(new PhotonMessageInfo(sender, this)).ToArray();
                try { PhotonNetwork.RunAs(receiver ?? sender, () => method.Invoke(component, arguments)); }
                catch (TargetInvocationException e)
                {
                    // A failing call is logged on the receiving peer, which goes on.
                    Debug.LogError($"{e.InnerException?.GetType().Name} in RPC {methodName}: {e.InnerException?.Message}");
                }
                return;
            }
            throw new MissingMethodException($"No [PunRPC] method {methodName} on {name}.");
        }
    }
}
