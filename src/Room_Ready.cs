/*
 * Sets up a round. On entry each client spawns its own player at the first ready spot and
 * registers it as its player object. A sword is also spawned, and a three-second countdown leads
 * to Room_Play.
 */
using Fusion;
using Fusion.Addons.FSM;
using UnityEngine;

public class Room_Ready : StateBehaviour
{
    [SerializeField]
    private GameObject _playerPrefab;

    [SerializeField]
    private GameObject _swordPrefab;

    protected override void OnEnterStateRender()
    {
        GameManager.instance.CameraMove(default, 5, 0.1f);
        // Only the shared-mode master client leaves the view unflipped.
        GameManager.instance.isFlip = !Runner.IsSharedModeMasterClient;
        var playerObject = Runner.Spawn(_playerPrefab, GameManager.instance.playerInfoList[0].readyTr.position, Quaternion.identity);
        Runner.SetPlayerObject(Runner.LocalPlayer, playerObject);
    }

    protected override void OnEnterState()
    {
        Runner.Spawn(_swordPrefab, GameManager.instance.swordPosition.position);
    }

    protected override void OnRender()
    {
        // Counts 3, 2, 1. At state time 0.5 the value is floor(3.5) = 3. From time 3 on it is 0 or
        // below and the label is left as is.
        int time = Mathf.FloorToInt(4.0f - Machine.LocalStateTime);

        if (time > 0)
        {
            GameManager.instance.noticeLabel.text = time.ToString();
        }
    }

    protected override void OnFixedUpdate()
    {
        // Switching after three seconds lines up with the end of the countdown.
        if (Machine.LocalStateTime > 3.0f)
        {
            Machine.TryActivateState<Room_Play>();
        }
    }
}
