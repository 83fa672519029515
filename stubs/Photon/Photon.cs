// Stand-in for Photon PUN (Photon.Pun, Photon.Realtime): the players of one room live in this
// process. PhotonView.RPC runs the named [PunRPC] method here, as the receiving peer would, with
// PhotonMessageInfo.Sender set to the sending player; while it runs, LocalPlayer is the receiving
// player, so a call aimed at the master sees IsMasterClient true. Buffered calls are kept.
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
        public bool IsMasterClient => this == Pun.PhotonNetwork.MasterClient;
        public bool IsLocal => this == Pun.PhotonNetwork.LocalPlayer;
        public override string ToString() => NickName;
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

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
        public static bool OfflineMode => !InRoom;
        public static Player LocalPlayer { get; private set; }
        public static Player MasterClient => players.FirstOrDefault();
        public static bool IsMasterClient => !InRoom || LocalPlayer == MasterClient;
        public static Player[] PlayerList => players.ToArray();
        public static Player[] PlayerListOthers => players.Where(p => p != LocalPlayer).ToArray();

        /// <summary>Stand-in control: a room of this many players, the first hosting and local.</summary>
        public static void SetPlayers(int count)
        {
            players = Enumerable.Range(1, Math.Max(1, count)).Select(n => new Player(n)).ToArray();
            LocalPlayer = players[0];
            Buffered.Clear();
        }

        /// <summary>Stand-in control: runs the action on that player's client.</summary>
        public static void RunAs(Player player, Action action)
        {
            Player previous = LocalPlayer;
            LocalPlayer = player;
            try { action(); } finally { LocalPlayer = previous; }
        }

        public static bool AllocateViewID(PhotonView view)
        {
            view.ViewID = ++lastViewId;
            views[view.ViewID] = view;
            return true;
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
        public bool IsMine => Owner == null ? PhotonNetwork.IsMasterClient : Owner == PhotonNetwork.LocalPlayer;
        public object[] InstantiationData { get; set; }
        public List<Component> ObservedComponents = new();

        public static PhotonView Find(int viewID) =>
            PhotonNetwork.views.TryGetValue(viewID, out PhotonView view) && view ? view : null;

        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            Player sender = PhotonNetwork.LocalPlayer;
            if (target is RpcTarget.AllBuffered or RpcTarget.OthersBuffered or RpcTarget.AllBufferedViaServer)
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
                PhotonNetwork.RunAs(receiver ?? sender, () => method.Invoke(component, arguments));
                return;
            }
            throw new MissingMethodException($"No [PunRPC] method {methodName} on {name}.");
        }
    }
}
