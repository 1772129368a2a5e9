// Stand-in for the networking SDK (Fusion and its Fusion.Addons.FSM state machines), in one process: a
// runner per session, spawning, ticks and renders, change callbacks, RPCs as plain calls. No other process
// exists: the Remote* members let the host play the other player of a Shared session.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Fusion.Addons.FSM;
using UnityEngine;

namespace Fusion
{
    public enum GameMode { Single, Shared }
    public enum RpcSources { All, StateAuthority }
    public enum RpcTargets { All, StateAuthority }
    public enum RpcHostMode { SourceIsServer }

    public class NetworkedAttribute : Attribute { }
    public class RpcTargetAttribute : Attribute { }
    public class OnChangedRenderAttribute : Attribute
    {
        internal readonly string method;
        public OnChangedRenderAttribute(string method) => this.method = method;
    }
    public class RpcAttribute : Attribute
    {
        /// <summary>
        /// The sources and targets are not kept, so an RPC method runs as a plain local call
        /// whoever calls it; Fusion checks the sender against the sources and sends the call to the
        /// targets.
        /// </summary>
        public RpcAttribute(RpcSources sources, RpcTargets targets) { }
        public RpcHostMode HostMode { get; set; }
    }

    public readonly record struct PlayerRef(int PlayerId)
    {
        public static PlayerRef None => default;
        public bool IsNone => PlayerId == 0;
    }

    public struct RpcInfo
    {
        public PlayerRef Source;
    }

    public class StartGameArgs
    {
        public GameMode GameMode;
        public int PlayerCount = 1;
    }

    public class StartGameResult
    {
        public bool Ok;
        public string ShutdownReason;
    }

    public class SessionInfo
    {
        public bool IsOpen = true;
        public int PlayerCount, MaxPlayers;
    }

    public class NetworkObject : Component
    {
        public PlayerRef StateAuthority { get; internal set; }
        internal NetworkBehaviour[] behaviours;
        internal readonly List<IStateMachine> machines = new List<IStateMachine>();
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkRunner Runner { get; internal set; }
        public NetworkObject Object { get; internal set; }
        public bool HasStateAuthority => Object != null && Object.StateAuthority == Runner.LocalPlayer;

        public virtual void Spawned() { }
        public virtual void Despawned(NetworkRunner runner, bool hasState) { }
        public virtual void FixedUpdateNetwork() { }
        public virtual void Render() { }

        private static readonly Dictionary<Type, (PropertyInfo, MethodInfo)[]> _watched = new Dictionary<Type, (PropertyInfo, MethodInfo)[]>();
        private object[] _last;

        // The [Networked] properties with an [OnChangedRender] method.
        private (PropertyInfo property, MethodInfo onChange)[] Watched()
        {
            var type = GetType();
            if (!_watched.TryGetValue(type, out var list))
            {
                const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                var found = new List<(PropertyInfo, MethodInfo)>();
                for (var t = type; t != typeof(NetworkBehaviour); t = t.BaseType)
                    foreach (var p in t.GetProperties(all))
                        if (p.GetCustomAttribute<OnChangedRenderAttribute>() is { } changed)
                            found.Add((p, t.GetMethod(changed.method, all)));
                _watched[type] = list = found.ToArray();
            }
            return list;
        }

        internal void Baseline() => _last = Watched().Select(w => w.property.GetValue(this)).ToArray();

        internal void DetectChanges()
        {
            var watched = Watched();
            for (var i = 0; i < watched.Length; i++)
            {
                var value = watched[i].property.GetValue(this);
                if (Equals(value, _last[i])) continue;
                _last[i] = value;
                Host.Invoke(watched[i].onChange, this, null);
            }
        }
    }

    public class NetworkRunner : Component
    {
        // The live runners, for the host.
        public static readonly List<NetworkRunner> instances = new List<NetworkRunner>();
        private readonly List<NetworkObject> _objects = new List<NetworkObject>();
        private readonly Dictionary<PlayerRef, NetworkObject> _playerObjects = new Dictionary<PlayerRef, NetworkObject>();
        private int _ticks, _players;

        public GameMode GameMode { get; private set; }
        public PlayerRef LocalPlayer { get; private set; }
        public SessionInfo SessionInfo { get; private set; }
        /// <summary>
        /// Every runner in Shared mode gets true here, whereas in Fusion only the session's master
        /// client does.
        /// </summary>
        public bool IsSharedModeMasterClient => GameMode == GameMode.Shared;
        public float SimulationTime => _ticks * Time.fixedDeltaTime;
        // When set, StartGame fails with this reason, as when the service can't be reached.
        public static string failReason;

        // Single: one local player with authority over all. Shared: a new session whose master client is
        // the local player.
        public Task<StartGameResult> StartGame(StartGameArgs args)
        {
            // The task is already complete when returned and no connection is made, whereas
            // Fusion's StartGame completes only once the session is joined or has failed.
            if (failReason != null) return Task.FromResult(new StartGameResult { ShutdownReason = failReason });
            GameMode = args.GameMode;
            LocalPlayer = new PlayerRef(++_players);
            SessionInfo = new SessionInfo { PlayerCount = 1, MaxPlayers = args.PlayerCount };
            instances.Add(this);
            return Task.FromResult(new StartGameResult { Ok = true });
        }

        public PhysicsScene2D GetPhysicsScene2D() => default;

        public void SetPlayerObject(PlayerRef player, NetworkObject networkObject) => _playerObjects[player] = networkObject;

        public NetworkObject Spawn(GameObject prefab, Vector3? position = null, Quaternion? rotation = null) =>
            Spawn(prefab, position, rotation, LocalPlayer);

        private NetworkObject Spawn(GameObject prefab, Vector3? position, Quaternion? rotation, PlayerRef authority)
        {
            var spawned = Instantiate(prefab, position ?? prefab.transform.position, rotation ?? prefab.transform.rotation)
                .GetComponent<NetworkObject>();
            spawned.StateAuthority = authority;
            spawned.behaviours = spawned.GetComponentsInChildren<NetworkBehaviour>();
            _objects.Add(spawned);
            foreach (var b in spawned.behaviours)
            {
                b.Runner = this;
                b.Object = spawned;
            }
            foreach (var b in spawned.behaviours) b.Spawned();
            foreach (var owner in spawned.behaviours.OfType<IStateMachineOwner>()) owner.CollectStateMachines(spawned.machines);
            foreach (var b in spawned.behaviours) b.Baseline();
            return spawned;
        }

        public void Despawn(NetworkObject networkObject)
        {
            if (!_objects.Remove(networkObject)) return;
            foreach (var b in networkObject.behaviours) b.Despawned(this, true);
            Destroy(networkObject.gameObject);
        }

        public void Shutdown()
        {
            foreach (var o in _objects.ToArray()) Despawn(o);
            instances.Remove(this);
            Destroy(gameObject);
        }

        private IEnumerable<NetworkObject> Live(bool local) =>
            _objects.ToArray().Where(o => o != null && o.gameObject.activeInHierarchy && (!local || o.StateAuthority == LocalPlayer));

        internal static void TickAll()
        {
            instances.RemoveAll(r => r == null);
            foreach (var runner in instances.ToArray()) runner.Tick();
        }

        private void Tick()
        {
            foreach (var o in Live(true))
                foreach (var b in o.behaviours)
                    if (b != null) b.FixedUpdateNetwork();
            foreach (var o in Live(true))
                foreach (var m in o.machines) m.FixedUpdate();
            _ticks++;
        }

        internal static void RenderAll()
        {
            foreach (var runner in instances.ToArray())
            {
                foreach (var o in runner.Live(false))
                    foreach (var b in o.behaviours)
                        if (b != null) b.Render();
                foreach (var o in runner.Live(false))
                    foreach (var b in o.behaviours)
                        if (b != null) b.DetectChanges();
                foreach (var o in runner.Live(false))
                    foreach (var m in o.machines) m.Render();
            }
        }

        // The other player of the session, played by the host.
        public PlayerRef RemoteJoin()
        {
            SessionInfo.PlayerCount++;
            return new PlayerRef(++_players);
        }

        public void RemoteLeave(PlayerRef player)
        {
            SessionInfo.PlayerCount--;
            foreach (var o in _objects.Where(o => o.StateAuthority == player).ToArray()) Despawn(o);
        }

        public NetworkObject RemoteSpawn(PlayerRef player, GameObject prefab, Vector3 position) => Spawn(prefab, position, null, player);

        // Calls the RPC by name with RpcInfo.Source set to the sender.
        public void RemoteRpc(PlayerRef source, NetworkBehaviour target, string rpc, params object[] args)
        {
            var method = target.GetType().GetMethod(rpc, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            var values = method.GetParameters()
                .Select((p, i) => p.ParameterType == typeof(RpcInfo) ? new RpcInfo { Source = source } : args[i]).ToArray();
            Host.Invoke(method, target, values);
        }
    }
}

namespace Fusion.Addons.FSM
{
    public interface IStateMachine
    {
        float LocalStateTime { get; }
        StateBehaviour ActiveState { get; }
        bool TryActivateState<T>() where T : StateBehaviour;
        void FixedUpdate();
        void Render();
    }

    public interface IStateMachineOwner
    {
        void CollectStateMachines(List<IStateMachine> stateMachines);
    }

    public class StateBehaviour : NetworkBehaviour
    {
        public IStateMachine Machine { get; internal set; }
        protected internal virtual void OnEnterState() { }
        protected internal virtual void OnEnterStateRender() { }
        protected internal virtual void OnExitState() { }
        protected internal virtual void OnFixedUpdate() { }
        protected internal virtual void OnRender() { }
    }

    public class StateMachine<TState> : IStateMachine where TState : StateBehaviour
    {
        private readonly TState[] _states;
        private TState _active;
        private bool _rendered;
        private float _enteredAt;

        public StateMachine(string name, params TState[] states)
        {
            _states = states;
            foreach (var s in states) s.Machine = this;
        }

        public StateBehaviour ActiveState => _active;
        public float LocalStateTime => _active.Runner.SimulationTime - _enteredAt;

        public bool TryActivateState<T>() where T : StateBehaviour
        {
            var next = _states.FirstOrDefault(s => s is T);
            // No CanExitState or CanEnterState check is made before switching, unlike the FSM
            // addon, where the current or next state can refuse the change.
            if (next == null || next == _active) return false;
            _active?.OnExitState();
            _active = next;
            _rendered = false;
            _enteredAt = next.Runner.SimulationTime;
            next.OnEnterState();
            return true;
        }

        public void FixedUpdate() => _active?.OnFixedUpdate();

        public void Render()
        {
            if (_active == null) return;
            if (!_rendered)
            {
                _rendered = true;
                _active.OnEnterStateRender();
            }
            _active.OnRender();
        }
    }
}
