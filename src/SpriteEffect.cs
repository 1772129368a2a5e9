/*
 * One-shot visual effect: Play starts the named animator state and destroys the object after the
 * given time, a quarter second by default.
 */
using UnityEngine;

[RequireComponent(typeof(Animator))]
[RequireComponent(typeof(SpriteRenderer))]
public class SpriteEffect : MonoBehaviour
{
    [field: SerializeField]
    public SpriteRenderer spriteRenderer { get; private set; }

    [field: SerializeField]
    public Animator animator { get; private set; }

    public void Play(string clipName, float time = 0.25f)
    {
        animator.Play(clipName);
        Destroy(gameObject, time);
    }
}
