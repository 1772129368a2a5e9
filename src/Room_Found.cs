/*
 * Plays the match-found lobby animation and then hands over to Room_Init. The coroutine walks the
 * enemy in and holds for a second, then sends both characters back to their ready spots and hides
 * them. It sets a flag that the tick callback polls.
 */
using System.Collections;
using System.Collections.Generic;
using Fusion;
using Fusion.Addons.FSM;
using UnityEngine;

public class Room_Found : StateBehaviour
{
    private bool _isDone;

    protected override void OnEnterStateRender()
    {
        GameManager.instance.noticeLabel.text = "";
        StartCoroutine(Process_Match());
    }

    private IEnumerator Process_Match()
    {
        var enemy = GameManager.instance.lobbyEnemy;

        // If a lobby character is missing, the coroutine ends without setting the flag, so the
        // state stays here.
        if (enemy == null)
        {
            yield break;
        }

        enemy.gameObject.SetActive(true);
        enemy.transform.position = GameManager.instance.playerInfoList[1].readyTr.position;
        enemy.ForceMove(GameManager.instance.playerInfoList[1].matchTr.position);
        while (enemy.isForceMoving)
        {
            yield return new WaitForEndOfFrame();
        }

        yield return new WaitForSeconds(1);

        var player = GameManager.instance.lobbyPlayer;

        if (player == null)
        {
            yield break;
        }

        player.ForceMove(GameManager.instance.playerInfoList[0].readyTr.position);
        enemy.ForceMove(GameManager.instance.playerInfoList[1].readyTr.position);

        // Only the enemy's move is awaited. The player is hidden as soon as the enemy stops,
        // whether or not its own move has finished.
        while (enemy.isForceMoving)
        {
            yield return new WaitForEndOfFrame();
        }

        player.gameObject.SetActive(false);
        enemy.gameObject.SetActive(false);

        _isDone = true;
    }

    protected override void OnFixedUpdate()
    {
        // The flag carries the coroutine's finish into the fixed-update callback, where the state
        // switch is made.
        if (_isDone)
        {
            Machine.TryActivateState<Room_Init>();
        }
    }
}
