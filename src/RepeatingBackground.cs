/*
 * Moves a sprite sideways every frame. Once it drifts a quarter of its scaled width from the
 * origin, it shifts back by half that width, so the motion loops.
 */
using UnityEngine;

public class RepeatingBackground : MonoBehaviour
{
    [SerializeField]
    private float _speed;
    private float _width;

    public void Start()
    {
        _width = GetComponent<SpriteRenderer>().size.x * transform.localScale.x;
    }

    public void Update()
    {
        transform.localPosition += _speed * Vector3.right * Time.deltaTime;
        Repeat();
    }

    private void Repeat()
    {
        // Example: a width of 20 gives a band of ±5. Reaching x = 5 moves the sprite to −5, so x
        // stays within the band.
        if (transform.localPosition.x >= _width / 4)
        {
            transform.localPosition += Vector3.left * _width / 2;
        }
        else if (transform.localPosition.x <= -_width / 4)
        {
            transform.localPosition += Vector3.right * _width / 2;
        }
    }
}
