/*
 * Ends a round. It disables control, plays three real seconds at one-fifth speed, then updates the
 * win streak, places the lobby character and shuts the runner down. Meanwhile the camera follows
 * the local player every render frame.
 */
using Fusion;
using Fusion.Addons.FSM;
using System.Collections;
using UnityEngine;

public class Room_Result : StateBehaviour
{
    protected override void OnEnterStateRender()
    {
        Room.instance.player.isControllable = false;
        
        StartCoroutine(Process_Result());
    }

    private IEnumerator Process_Result()
    {
        Time.timeScale = 0.2f;
        // The wait uses real time, because a scaled wait would stretch three seconds to fifteen at
        // this time scale.
        yield return new WaitForSecondsRealtime(3);
        Time.timeScale = 1.0f;

        Vector3 dest;

        if (Room.instance.player.isDead)
        {
            // A loss resets the streak and returns the lobby character to its spawn spot. A win
            // adds one and keeps the player's last position.
            GameManager.instance.winCount = 0;
            dest = GameManager.instance.playerInfoList[0].spawnTr.position;
        }
        else
        {
            GameManager.instance.winCount += 1;
            dest = Room.instance.player.transform.position;
        }
        // Mirrors x for the flipped client, so x = 4 becomes −4.
        if (GameManager.instance.isFlip)
        {
            dest.x *= -1;
        }

        GameManager.instance.lobbyPlayer.transform.position = dest;
        Runner.Shutdown();
    }

    protected override void OnRender()
    {
        var pos = Room.instance.player.transform.position;

        if (GameManager.instance.isFlip)
        {
            pos.x *= -1;
        }

        GameManager.instance.CameraMove(pos + Vector3.up, 2.5f, 0.0f);
    }
}
