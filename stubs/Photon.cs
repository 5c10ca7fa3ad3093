// Stand-in for Photon PUN 2 (Photon.Pun, Photon.Realtime, ExitGames.Client.Photon): one process plays the room; by default the game's offline single-player room.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class EventData { public byte Code; public object CustomData; public int Sender; }
    public struct SendOptions { public static readonly SendOptions SendReliable = new SendOptions(); }
}

namespace Photon.Realtime
{
    using Photon.Pun;
    public class Player
    {
        public Player(int actorNumber, string nickName) { ActorNumber = actorNumber; NickName = nickName; }
        public int ActorNumber { get; }
        public string NickName { get; set; }
        public bool IsLocal => PhotonNetwork.LocalPlayer == this;
        public bool IsMasterClient => PhotonNetwork.MasterClient == this;
        public override string ToString() => $"#{ActorNumber:00} '{NickName}'";
    }
    public class Room
    {
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public Player GetPlayer(int id) => Players.TryGetValue(id, out var p) ? p : null;
    }
    public class RaiseEventOptions { public int[] TargetActors; }
    public interface IOnEventCallback { void OnEvent(ExitGames.Client.Photon.EventData photonEvent); }
}

namespace Photon.Pun
{
    using ExitGames.Client.Photon;
    using Photon.Realtime;
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer }
    public class SentEvent { public byte Code; public object Content; public int[] TargetActors; public override string ToString() => $"event {Code} to [{string.Join(",", TargetActors ?? new int[0])}]"; }

    public static class PhotonNetwork
    {
        static readonly List<object> callbackTargets = new List<object>();
        static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        internal static readonly Dictionary<int, PhotonView> Views = new Dictionary<int, PhotonView>();
        internal static int nextViewId = 1;
        static int nextActor = 2;
        static PhotonNetwork() { Simulation.Resetting += Reset; Reset(); }
        public static Room CurrentRoom { get; private set; }
        public static Player LocalPlayer { get; private set; }
        public static Player MasterClient { get; private set; }
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => InRoom && MasterClient == LocalPlayer;
        public static string NickName { get => LocalPlayer.NickName; set => LocalPlayer.NickName = value; }
        public static Player[] PlayerList => CurrentRoom == null ? new Player[0] : CurrentRoom.Players.Values.OrderBy(p => p.ActorNumber).ToArray();
        public static Player[] PlayerListOthers => PlayerList.Where(p => !p.IsLocal).ToArray();
        /// <summary>
        /// PhotonNetwork.ServerTimestamp in PUN is the Photon server's clock. Here it is this
        /// process's real time since startup, so expiry values only compare against times taken in
        /// the same process.
        /// </summary>
        public static int ServerTimestamp => (int)(Time.realtimeSinceStartup * 1000f);
        public static readonly List<SentEvent> Outbox = new List<SentEvent>();

        public static void Reset()
        {
            callbackTargets.Clear(); prefabs.Clear(); Views.Clear(); Outbox.Clear(); nextViewId = 1; nextActor = 2;
            LocalPlayer = MasterClient = new Player(1, "Scout");
            CurrentRoom = new Room(); CurrentRoom.Players[1] = LocalPlayer;
        }
        public static void AddCallbackTarget(object target) { if (!callbackTargets.Contains(target)) callbackTargets.Add(target); }
        public static void RemoveCallbackTarget(object target) => callbackTargets.Remove(target);
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            int[] targets = raiseEventOptions?.TargetActors ?? PlayerListOthers.Select(p => p.ActorNumber).ToArray();
            int[] others = targets.Where(a => a != LocalPlayer.ActorNumber).ToArray();
            if (others.Length > 0) Outbox.Add(new SentEvent { Code = eventCode, Content = eventContent, TargetActors = others });
            if (others.Length != targets.Length) Deliver(new EventData { Code = eventCode, CustomData = eventContent, Sender = LocalPlayer.ActorNumber });
            return true;
        }
        public static void Deliver(EventData photonEvent) { foreach (var t in callbackTargets.ToArray()) (t as IOnEventCallback)?.OnEvent(photonEvent); }
        // The local player moves to a new room that holds only them; they host it until another player is made host.
        public static void JoinRoom() { CurrentRoom = new Room(); CurrentRoom.Players[LocalPlayer.ActorNumber] = MasterClient = LocalPlayer; nextActor = 2; }
        public static Player AddPlayer(string nickName) { var p = new Player(nextActor++, nickName); CurrentRoom.Players[p.ActorNumber] = p; return p; }
        public static void RemovePlayer(int actorNumber)
        {
            if (CurrentRoom == null || !CurrentRoom.Players.Remove(actorNumber)) return;
            if (MasterClient?.ActorNumber == actorNumber) MasterClient = PlayerList.FirstOrDefault();
            foreach (var v in Views.Values.Where(v => v != null && v.OwnerActorNr == actorNumber).ToList()) UnityEngine.Object.Destroy(v.gameObject);
        }
        /// <summary>
        /// PUN lets only the current master client request a new host, and the change waits for the
        /// server. This stub switches at once for any caller.
        /// </summary>
        public static bool SetMasterClient(Player masterClientPlayer) { if (CurrentRoom?.GetPlayer(masterClientPlayer.ActorNumber) == null) return false; MasterClient = masterClientPlayer; return true; }
        public static void RegisterPrefab(string prefabName, GameObject prefab) => prefabs[prefabName] = prefab;
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
        {
            if (!prefabs.TryGetValue(prefabName, out var prefab) || prefab == null) { Debug.LogError($"Failed to Instantiate prefab: {prefabName}. Verify the Prefab is in a Resources folder."); return null; }
            var go = UnityEngine.Object.Instantiate(prefab, position, rotation);
            go.SetActive(true);
            foreach (var view in go.GetComponentsInChildren<PhotonView>(true)) { view.Register(); view.OwnerActorNr = LocalPlayer.ActorNumber; }
            return go;
        }
        public static void Destroy(GameObject targetGo) => UnityEngine.Object.Destroy(targetGo);
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID { get; set; }
        public int OwnerActorNr { get; set; }
        public Player Owner => OwnerActorNr == 0 ? PhotonNetwork.MasterClient : PhotonNetwork.CurrentRoom?.GetPlayer(OwnerActorNr);
        public bool IsMine => PhotonNetwork.InRoom && Owner == PhotonNetwork.LocalPlayer;
        public static PhotonView Find(int viewID) => PhotonNetwork.Views.TryGetValue(viewID, out var v) && v != null ? v : null;
        internal void Register()
        {
            if (ViewID <= 0 || (PhotonNetwork.Views.TryGetValue(ViewID, out var other) && other != this)) ViewID = PhotonNetwork.nextViewId++;
            PhotonNetwork.Views[ViewID] = this;
        }
        void Awake() => Register();
        void OnDestroy() { if (PhotonNetwork.Views.TryGetValue(ViewID, out var v) && ReferenceEquals(v, this)) PhotonNetwork.Views.Remove(ViewID); }
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            parameters ??= new object[0];
            // PUN sends Others, OthersBuffered and MasterClient calls to the other clients. This
            // stub drops them without a trace, and AllViaServer runs locally at once.
            if (target == RpcTarget.Others || target == RpcTarget.OthersBuffered || (target == RpcTarget.MasterClient && !PhotonNetwork.IsMasterClient)) return;
            foreach (var component in GetComponents<MonoBehaviour>())
            {
                // PUN invokes only methods marked [PunRPC]. This lookup takes any instance method
                // whose name and argument types fit.
                var method = component.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).FirstOrDefault(m => m.Name == methodName && Fits(m.GetParameters(), parameters));
                if (method == null) continue;
                try { method.Invoke(component, parameters); }
                catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
                return;
            }
            Debug.LogError($"PhotonView with ID {ViewID} has no (non-static) method \"{methodName}\" that takes {parameters.Length} argument(s).");
        }
        static bool Fits(ParameterInfo[] ps, object[] args) => ps.Length == args.Length && ps.Select((p, i) => args[i] == null ? !p.ParameterType.IsValueType : p.ParameterType.IsInstanceOfType(args[i])).All(ok => ok);
    }
}
