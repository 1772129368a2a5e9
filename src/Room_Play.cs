/*
 * Runs the fight: it enables local control on entry, shows START for the first second, and moves
 * to Room_Result once either player is dead.
 */
using Fusion;
using Fusion.Addons.FSM;

public class Room_Play : StateBehaviour
{
    protected override void OnEnterStateRender()
    {
        GameManager.instance.noticeLabel.text = "";
        Room.instance.player.isControllable = true;
    }

    protected override void OnRender()
    {
        // LocalStateTime counts from entering this state, so the label clears one second in.
        if (Machine.LocalStateTime < 1.0f)
        {
            GameManager.instance.noticeLabel.text = "START";
        }
        else
        {
            GameManager.instance.noticeLabel.text = "";
        }
    }

    protected override void OnFixedUpdate()
    {
        if (Room.instance.player.isDead || Room.instance.enemy.isDead)
        {
            Machine.TryActivateState<Room_Result>();
        }
    }
}
