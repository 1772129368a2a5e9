/*
 * Shows a label only while no PvP match is running. While a collider overlaps its trigger, the
 * label adds an Enter prompt, and pressing Enter starts the game.
 */
using UnityEngine;
using UnityEngine.UI;

public class Sign : MonoBehaviour
{
    [SerializeField]
    private Text _label;

    private bool _isTriggered;

    private void Update()
    {
        _label.gameObject.SetActive(GameManager.instance.isPvpRunning == false);

        if (GameManager.instance.isPvpRunning)
        {
            return;
        }

        if (_isTriggered)
        {
            _label.text = "[ENTER]\n참가하기";

            if (Input.GetKeyDown(KeyCode.Return))
            {
                GameManager.instance.StartGame();
            }
        }
        else
        {
            _label.text = "참가하기";
        }
    }

    private void OnTriggerEnter2D(Collider2D other)
    {
        // No tag or layer is checked, so any collider entering the trigger sets the flag.
        _isTriggered = true;
    }

    private void OnTriggerExit2D(Collider2D other)
    {
        _isTriggered = false;
    }
}
