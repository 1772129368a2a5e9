/*
 * Waits until the session is full, then closes it to new joiners and moves to Room_Found. Escape
 * shuts down while waiting.
 */
using Fusion;
using Fusion.Addons.FSM;
using UnityEngine;

public class Room_Wait : StateBehaviour
{
    protected override void OnFixedUpdate()
    {
        if (Runner.SessionInfo.PlayerCount >= Runner.SessionInfo.MaxPlayers)
        {
            // Once the session is closed, Room can treat a later drop to one player as the
            // opponent leaving.
            Runner.SessionInfo.IsOpen = false;
            Machine.TryActivateState<Room_Found>();
        }
    }

    protected override void OnRender()
    {
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            GameManager.instance.Shutdown();
        }
    }
}
