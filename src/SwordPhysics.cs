/*
 * Plays the wall sound effect on any collision with a layer-10 object.
 */
using UnityEngine;

public class SwordPhysics : MonoBehaviour
{
    private void OnCollisionEnter2D(Collision2D other)
    {
        if (other.gameObject.layer == 10)
        {
            GameManager.instance.PlaySfx("SwordWall");
        }
    }
}
