using System.Collections.Generic;
using Fusion;
using Fusion.Addons.FSM;

public class Room_Init : StateBehaviour
{
    private List<PlayerRef> _readyPlayerList = new List<PlayerRef>();

    protected override void OnExitState()
    {
        // Cleared on each exit so reports from an earlier round don't count, while one that comes
        // before this client enters is kept.
        _readyPlayerList.Clear();
    }

    protected override void OnEnterStateRender()
    {
        GameManager.instance.isFlip = !Runner.IsSharedModeMasterClient;
        // Each client announces itself to everyone; duplicates are ignored and the state advances
        // once MaxPlayers have reported.
        Rpc_InitDone(Runner.LocalPlayer);
    }

    protected override void OnFixedUpdate()
    {
        if (_readyPlayerList.Count >= Runner.SessionInfo.MaxPlayers)
        {
            Machine.TryActivateState<Room_Ready>();
        }
    }

    [Rpc(RpcSources.All, RpcTargets.All, HostMode = RpcHostMode.SourceIsServer)]
    private void Rpc_InitDone(PlayerRef playerRef)
    {
        if (_readyPlayerList.Contains(playerRef) == false)
        {
            _readyPlayerList.Add(playerRef);
        }
    }
}
