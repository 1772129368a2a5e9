/*
 * Networked sword pickup. On spawn the state authority launches it with an optional random upward
 * impulse and starts it spinning. When it falls into a layer-0 trigger it stops, plays a sound and
 * drops behind the scenery. Spin and sorting order are networked, and their change callbacks keep
 * every client's animator and renderer in step. Any client may request a pickup by RPC, and the
 * authority equips that player and despawns the sword unless it is locked.
 */
using Fusion;
using UnityEngine;

public class Sword : NetworkBehaviour
{
    [SerializeField]
    private SpriteRenderer _spriteRenderer;

    [SerializeField]
    private Animator _animator;

    [SerializeField]
    private Rigidbody2D _rigidbody;

    [SerializeField]
    private float _power;

    [SerializeField]
    private bool _usePower;

    private float _spawnTime;

    [Networked, OnChangedRender(nameof(OnChangeSortingOrder))]
    [SerializeField]
    private int sortingOrder { get; set; }

    [Networked, OnChangedRender(nameof(OnChangeIsSpin))]
    [SerializeField]
    private bool isSpin { get; set; }


    public override void Spawned()
    {
        if (HasStateAuthority == false)
        {
            return;
        }

        // Only the authority records the spawn time, and only the authority evaluates isLocked,
        // since pickups are routed to it.
        _spawnTime = Runner.SimulationTime;
        Spin();
    }

    private void OnChangeSortingOrder()
    {
        _spriteRenderer.sortingOrder = sortingOrder;
    }


    private void OnTriggerEnter2D(Collider2D other)
    {
        if (HasStateAuthority == false)
        {
            return;
        }

        // Contacts while rising are ignored, so the sword passes up through ground and settles
        // only on the way down.
        if (_rigidbody.velocity.y > 0)
        {
            return;
        }

        // A collider named "Hill" gets the deeper order of −8; any other layer-0 collider gets −3.
        if (other.gameObject.layer == 0)
        {
            if (other.name == "Hill")
            {
                sortingOrder = -8;
            }
            else
            {
                sortingOrder = -3;
            }

            Land();
        }
    }

    private void OnChangeIsSpin()
    {
        _animator.SetBool(nameof(isSpin), isSpin);
    }

    private void Spin()
    {
        sortingOrder = 0;

        if (_usePower)
        {
            // The direction has x in [−1, 1] and y of 1 before normalizing, so it is at most 45°
            // from vertical.
            Vector2 forceDir = new Vector2(Random.Range(-1.0f, 1.0f), 1.0f).normalized;
            _rigidbody.AddForce(forceDir * _power, ForceMode2D.Impulse);
        }

        isSpin = true;
    }

    private void Land()
    {
        GameManager.instance.PlaySfx("SwordLand");
        // Clearing gravity and velocity keeps the sword where it touched down.
        _rigidbody.gravityScale = 0.0f;
        _rigidbody.velocity = Vector2.zero;
        isSpin = false;
    }

    [Rpc(RpcSources.All, RpcTargets.StateAuthority)]
    public void Rpc_PickUp(Player player)
    {
        if (isLocked)
        {
            return;
        }

        // Recording the picker makes isLocked true for any request that arrives before the despawn
        // completes.
        pickUpPlayer = player.Object.StateAuthority;

        player.Rpc_EquipSword(level);

        Runner.Despawn(Object);
    }

    public bool isLocked
    {
        get
        {
            // Locked once someone has picked it up, in its first second or after.
            if (_spawnTime + 1.0f < Runner.SimulationTime && pickUpPlayer.IsNone)
            {
                return false;
            }

            return pickUpPlayer.IsNone == false;
        }
    }

    [Networked]
    [SerializeField]
    public int level { get; set; } = 1;

    [Networked]
    private PlayerRef pickUpPlayer { get; set; } = PlayerRef.None;
}
