/*
 * Owns the room's networked state machine and publishes the running room through a static
 * instance. CollectStateMachines builds the machine from child state behaviours and starts it in
 * Room_Wait. Despawning clears the instance and restarts the lobby.
 */
using System.Collections.Generic;
using Fusion;
using Fusion.Addons.FSM;

public class Room : NetworkBehaviour, IStateMachineOwner
{
    public static Room instance { get; private set; }
    public static bool isReady => instance != null;

    public Player player { get; set; }

    public Player enemy { get; set; }

    private StateMachine<StateBehaviour> _machine;

    public override void Spawned()
    {
        instance = this;
    }

    public override void FixedUpdateNetwork()
    {
        // Room_Wait closes the session once it is full. An open session is therefore still
        // matchmaking, and only a closed session dropping to one player sends the room to
        // Room_Result.
        if (Runner.SessionInfo.IsOpen)
        {
            return;
        }

        if (Runner.SessionInfo.PlayerCount == 1)
        {
            _machine.TryActivateState<Room_Result>();
        }
    }

    public override void Despawned(NetworkRunner runner, bool hasState)
    {
        instance = null;
        GameManager.instance.RestartLobby();
    }

    public void CollectStateMachines(List<IStateMachine> stateMachines)
    {
        var behaviours = GetComponentsInChildren<StateBehaviour>();
        _machine = new StateMachine<StateBehaviour>(nameof(Room), behaviours);
        stateMachines.Add(_machine);
        _machine.TryActivateState<Room_Wait>();
    }
}
