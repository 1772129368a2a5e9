// The other player of a match, played by the start through the network stand-in: it joins a match session
// a second after it opens, announces itself at Room_Init, spawns its fighter at Room_Ready, then stands.
// Hit and Leave are the start's `hit` and `leave` commands.
using System;
using Fusion;
using Fusion.Addons.FSM;
using UnityEngine;

public class Opponent : MonoBehaviour
{
    public const float joinDelay = 1;
    private NetworkRunner _session;
    private PlayerRef _me;
    private float _openedAt, _attackBeginTime, _blowAt = float.MaxValue;
    private StateBehaviour _seen, _actedOn;
    public Player fighter { get; private set; }

    private void Update()
    {
        var session = NetworkRunner.instances.Find(r => r.GameMode == GameMode.Shared);
        if (session != _session)
        {
            _session = session;
            _me = PlayerRef.None;
            _openedAt = Time.time;
        }
        if (_session == null || !Room.isReady) return;
        if (_me.IsNone)
        {
            if (Time.time >= _openedAt + joinDelay) _me = _session.RemoteJoin();
            return;
        }

        // It acts on a state the frame after the room entered it, once our side has rendered the entry.
        var state = Room.instance.GetComponent<Room_Init>().Machine.ActiveState;
        if (state == _seen && state != _actedOn)
        {
            _actedOn = state;
            if (state is Room_Init) _session.RemoteRpc(_me, state, "Rpc_InitDone", _me);
            if (state is Room_Ready)
                fighter = _session.RemoteSpawn(_me, GameManager.instance.playerPrefab, GameManager.instance.playerInfoList[1].readyTr.position)
                    .GetComponent<Player>();
        }
        _seen = state;
        if (Time.time >= _blowAt) Blow();
    }

    // Its attack; after the clip's hit time, its blow lands on our fighter if we are in its attack box.
    public void Hit()
    {
        if (fighter == null) return;
        _session.RemoteRpc(_me, fighter, "Rpc_Attack");
        _attackBeginTime = _session.SimulationTime;
        _blowAt = Time.time + Scene.attackHitTime / (fighter.level + 1);
    }

    private void Blow()
    {
        _blowAt = float.MaxValue;
        var ours = Room.instance.player;
        if (fighter == null || ours == null) return;
        var attackBox = Array.Find(fighter.GetComponentsInChildren<BoxCollider2D>(), c => c.name == "Attack");
        if (ours.GetComponent<BoxCollider2D>().IsTouching(attackBox))
            _session.RemoteRpc(_me, ours, "Rpc_Hit", ours.Object.StateAuthority, fighter, _attackBeginTime);
    }

    public void Leave()
    {
        if (_session == null || _me.IsNone) return;
        _session.RemoteLeave(_me);
        _me = PlayerRef.None;
        _openedAt = float.MaxValue;
    }
}
