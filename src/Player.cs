/*
 * Runs one side of a networked 2D sword duel, where the peer with state authority reads the
 * keyboard and every peer mirrors the result through networked properties. Keys are latched in
 * Update and consumed in FixedUpdateNetwork, which moves the body, picks up swords, jumps, attacks
 * or blocks. Changes to status, isFlip, hasSword, isBlock, isGrounded and winCount fire render
 * callbacks that drive the animator, sprites and sounds on each peer. A hit goes from OnAttack on
 * the attacker to Rpc_Hit on the defender's authority. There the attack start time is compared
 * with the defender's last parry, which decides between disarming the attacker, a block and a
 * death.
 */
using Fusion;
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.U2D.Animation;

public class Player : NetworkBehaviour
{
    [SerializeField] private Animator _animator;
    [SerializeField] private Rigidbody2D _rigidbody;
    [SerializeField] private BoxCollider2D _collider;
    /// <summary>
    /// 0 on the peer that owns this character and 1 on the copy of the other side, so each peer
    /// keeps itself in slot 0 of GameManager.playerInfoList.
    /// </summary>
    public int index
    {
        get
        {
            if (HasStateAuthority == true)
            {
                return 0;
            }
            else
            {
                return 1;
            }
        }
    }
    #region 승리횟수
    /// <summary>
    /// Seeded from GameManager by the authority in Spawned; other peers receive it through
    /// replication.
    /// </summary>
    [Networked]
    [OnChangedRender(nameof(OnChangeWinCount))]
    private int winCount { get; set; }

    public enum Status
    {
        Normal,
        Stun,
        Blocked,
        Dead,
    }
    [Networked]
    [OnChangedRender(nameof(OnChangeStatus))]
    private Status status { get; set; }
    #endregion
    #region winCount
    /// <summary>
    /// Only remote copies write here, so the opponent's count always lands in slot 1; the local
    /// slot is left to GameManager.
    /// </summary>
    void OnChangeWinCount()
    {
        if (HasStateAuthority == false)
        {
            GameManager.instance.playerInfoList[index].winCount = winCount;
        }
    }
    #endregion
    #region OnChangeStatus
    /// <summary>
    /// Runs on every peer when status changes. Only Blocked and Dead add an effect and a sound. The
    /// animator gets the enum as an integer: Normal 0, Stun 1, Blocked 2, Dead 3.
    /// </summary>
    void OnChangeStatus()
    {
        switch (status)
        {
            case Status.Blocked:
                CreateSpriteEffect("Hit", _hitPos.position);
                GameManager.instance.PlaySfx("Block");
                break;
            case Status.Dead:
                CreateSpriteEffect("Hurt", _hitPos.position, 0.4f, transform);
                GameManager.instance.PlaySfx("Hit");
                break;
        }
        _animator.SetInteger("status", (int)status);
        _animator.SetTrigger("onChangeStatus");
    }
    #endregion
    #region isFlip
    [Networked]
    [OnChangedRender(nameof(OnChangeIsFlip))]
    private bool isFlip { get; set; }
    void OnChangeIsFlip()
    {
        // Mirrors the whole character horizontally; the z scale ends up as 0 because the
        // two-argument Vector3 constructor is used.
        transform.localScale = new Vector3(isFlip ? -1 : 1, 1);
    }
    #endregion
    public bool isDead
    {
        get
        {
            return status == Status.Dead;
        }
    }

    public bool isForceMoving { get; private set; }
    private Coroutine _forceMoveCoroutine;
    /// <summary>
    /// Stops any running move first, so only one move is active. A stopped move never reaches its
    /// onComplete.
    /// </summary>
    public void ForceMove(Vector3 destination, Action onComplete = null)
    {
        if (_forceMoveCoroutine != null)
        {
            StopCoroutine(_forceMoveCoroutine);
            _forceMoveCoroutine = null;
        }
        _forceMoveCoroutine = StartCoroutine(Process_ForceMove(destination, onComplete));
    }
    /// <summary>
    /// Each physics step, a grounded body is driven horizontally at full speed toward the
    /// destination. The move ends when the remaining distance, including the y part, is within one
    /// step: with speed 5 and fixedDeltaTime 0.02 that is 0.1 units. The body is then snapped
    /// exactly onto the destination.
    /// </summary>
    private IEnumerator Process_ForceMove(Vector3 destination, Action onComplete)
    {
        isForceMoving = true;

        while (true)
        {
            var toDestination = (Vector2)(destination - transform.position);
            var deltaMovement = speed * Time.fixedDeltaTime;
            var distance = toDestination.magnitude;

            if (isGrounded)
            {
                _rigidbody.velocity = new Vector2(Mathf.Sign(toDestination.x), 0) * speed;
                velocity = _rigidbody.velocity;
            }

            if (distance <= deltaMovement)
            {
                _rigidbody.velocity = Vector2.zero;
                velocity = _rigidbody.velocity;

                break;
            }

            if (velocity.x < 0)
            {
                isFlip = true;
            }
            else if (velocity.x > 0)
            {
                isFlip = false;
            }

            yield return new WaitForFixedUpdate();
        }

        transform.position = destination;
        // A character ending on the right half (x > 0) is turned to face left, toward the centre.
        isFlip = transform.position.x > 0;
        isForceMoving = false;

        onComplete?.Invoke();
    }
    #region 스프라이트연출
    [field: SerializeField]
    public SpriteRenderer spriteRenderer { get; private set; }
    [field: SerializeField]
    public SpriteEffect SpriteEffectPrefab { get; private set; }
    /// <summary>
    /// The effect copies the player's facing through localScale.x and sorts one layer above the
    /// player's sprite. The parent is assigned after the position, so the effect keeps its world
    /// position.
    /// </summary>
    public SpriteEffect CreateSpriteEffect(string clipName, Vector3 position, float time = 0.25f, Transform parent = null)
    {
        var spriteEffect = Instantiate(SpriteEffectPrefab, transform.position, Quaternion.identity);
        spriteEffect.name = clipName;
        spriteEffect.transform.position = position;
        spriteEffect.transform.localScale = new Vector3(transform.localScale.x, 1, 1);
        spriteEffect.transform.parent = parent;
        spriteEffect.GetComponent<SpriteRenderer>().sortingOrder = spriteRenderer.sortingOrder + 1;
        spriteEffect.Play(clipName, time);

        return spriteEffect;
    }
    #endregion
    #region 공격
    [SerializeField] private SpriteLibrary _spriteLibrary;
    [SerializeField] private SpriteLibraryAsset _p1NormalSpriteLibraryAsset;
    [SerializeField] private SpriteLibraryAsset _p1ArmedSpriteLibraryAsset;
    [SerializeField] private SpriteLibraryAsset _p2NormalSpriteLibraryAsset;
    [SerializeField] private SpriteLibraryAsset _p2ArmedSpriteLibraryAsset;

    [Networked]
    [OnChangedRender(nameof(OnChangeHasSword))]
    public bool hasSword { get; set; }

    private int _level;

    /// <summary>
    /// Each peer draws its own character with the p1 assets and the other character with the p2
    /// assets. Taking a sword also drops the guard on the authority side.
    /// </summary>
    void OnChangeHasSword()
    {
        if(HasStateAuthority == true)
        {
            if(hasSword == true)
            {
                _spriteLibrary.spriteLibraryAsset = _p1ArmedSpriteLibraryAsset;
                isBlock = false;
            }
            else
            {
                _spriteLibrary.spriteLibraryAsset = _p1NormalSpriteLibraryAsset;
            }
        }
        else
        {
            if (hasSword == true)
            {
                _spriteLibrary.spriteLibraryAsset = _p2ArmedSpriteLibraryAsset;
            }
            else
            {
                _spriteLibrary.spriteLibraryAsset =_p2NormalSpriteLibraryAsset;
            }
        }
    }
    /// <summary>
    /// Not networked; written only on the authority in Rpc_EquipSword. The animator's attackSpeed
    /// is level + 1, so level 2 plays attacks at 3x.
    /// </summary>
    public int level
    {
        get { return _level; }
        set
        {
            if (_level == value)
                return;

            _level = value;
            _animator.SetFloat("attackSpeed", _level + 1);
        }
    }

    [SerializeField]
    private float speed;

    /// <summary>
    /// Networked copy of the rigidbody velocity, so remote peers can animate running in Render.
    /// </summary>
    [Networked]
    private Vector2 velocity { get; set; }

    [SerializeField]
    private BoxCollider2D _groundCheckColldier;

    [SerializeField]
    private LayerMask _groundLayerMask;

    [SerializeField]
    private float jumpPower;

    /// <summary>
    /// Key presses latched in Update and cleared once FixedUpdateNetwork has used them.
    /// </summary>
    private bool _jumpPressDown;
    private bool _actionPressDown;
    private bool _actionPressed;

    [SerializeField]
    private BoxCollider2D _attackCheckCollider;
    private float _attackBeginTime;
    private bool _isAttacking;

    [SerializeField]
    private Transform _hitPos;

    /// <summary>
    /// Only colliders on layer 7, triggers included, are checked when looking for a sword to pick
    /// up.
    /// </summary>
    private ContactFilter2D _swordContactFilter = new ContactFilter2D()
    {
        useLayerMask = true,
        layerMask = 1 << 7,
        useTriggers = true
    };

    [Networked]
    [OnChangedRender(nameof(OnChangeIsBlock))]
    private bool isBlock { get; set; }
    [SerializeField] private GameObject _swordPrefab;
    [SerializeField] private Transform _swordSpawnPos;
    /// <summary>
    /// Every peer plays the pickup feedback. Only the authority writes level and hasSword, and
    /// hasSword then replicates.
    /// </summary>
    [Rpc(RpcSources.All, RpcTargets.All)]
    public void Rpc_EquipSword(int swordLevel)
    {
        GameManager.instance.PlaySfx("PickUp");
        CreateSpriteEffect("LevelUp", _swordSpawnPos.position, 0.3f, transform);

        if (HasStateAuthority == true)
        {
            level = swordLevel;
            hasSword = true;
        }
    }
    #endregion

    [Networked]
    [OnChangedRender(nameof(OnChangeIsGround))]
    private bool isGrounded { get; set; } = true;
    #region 조작
    public bool isControllable { get; set; }
    #endregion
    /// <summary>
    /// Registers this object as Room's player or enemy once the room is ready, depending on
    /// authority. The change handlers are called directly so the spawn values of winCount and
    /// hasSword are applied at once. The starting flip applies when GameManager.isFlip equals
    /// HasStateAuthority.
    /// </summary>
    public override void Spawned()
    {
        if(Room.isReady)
        {
            if(HasStateAuthority)
            {
                Room.instance.player = this;
            }
            else
            {
                Room.instance.enemy = this;
            }
        }
        if (HasStateAuthority)
        {
            winCount = GameManager.instance.winCount;
        }
        OnChangeWinCount();

        if (GameManager.instance.isFlip == HasStateAuthority)
        {
            transform.localScale = new Vector3(-1, 1);
        }

        OnChangeHasSword();
    }
    /// <summary>
    /// GetKeyDown is only true during a single frame, so presses are caught here and kept in flags
    /// until the next network tick reads them. Nothing is recorded while stunned, blocked, dead or
    /// not controllable.
    /// </summary>
    private void Update()
    {
        if(HasStateAuthority == false)
        {
            return;
        }

        if (isControllable == false)
        {
            return;
        }

        if (status != Status.Normal)        
        {
            return;
        }

        if (Input.GetKeyDown(KeyCode.X))
        {
            _jumpPressDown = true;
        }
        if (Input.GetKeyDown(KeyCode.Z))
        {
            _actionPressDown = true;
        }
        _actionPressed = Input.GetKey(KeyCode.Z);
    }
    /// <summary>
    /// While not Normal, the tracked velocity follows the physics, such as a knockback. The ground
    /// probe only runs while not rising, so a fresh jump is not marked grounded again on its first
    /// tick.
    /// </summary>
    public override void FixedUpdateNetwork()
    {
        if (status != Status.Normal)
        {
            velocity = _rigidbody.velocity;
        }
        
        if (velocity.y <= 0)
        {
            var hit = Physics2D.BoxCast(_groundCheckColldier.bounds.center, _groundCheckColldier.bounds.size, 0, Vector2.down, 0.1f, _groundLayerMask);
            isGrounded = hit.collider != null;
        }

        if (status != Status.Normal)
        {
            return;
        }

        if (isControllable == false || isForceMoving == true)
            return;

        var x = 0f;
        if (Input.GetKey(KeyCode.LeftArrow))
        {
            x -= 1;
        }
        if (Input.GetKey(KeyCode.RightArrow))
        {
            x += 1;
        }

        // Horizontal input is inverted on the flipped side: pressing right gives x = 1, which
        // becomes -1.
        if (GameManager.instance.isFlip)
        {
            x *= -1;
        }
        _rigidbody.velocity = new Vector2(x * speed, _rigidbody.velocity.y);
        velocity = _rigidbody.velocity;
        
        if (velocity.x < 0)
        {
            isFlip = true;
        }
        else if (velocity.x > 0)
        {
            isFlip = false;
        }

        

        if (hasSword == false)
        {
            var physicsScene2D = Runner.GetPhysicsScene2D();
            var collider = physicsScene2D.OverlapBox(_collider.bounds.center, _collider.bounds.size, 0, _swordContactFilter);
            // The sword is hidden locally at once, before the RPC, so the next tick cannot pick it
            // up a second time.
            if (collider != null && collider.TryGetComponent(out Sword sword))
            {
                if (sword.isLocked == false)
                {
                    sword.gameObject.SetActive(false);
                    sword.Rpc_PickUp(this);
                }
            }
        }

        // The flag is cleared even in the air, so a press there is dropped and not kept for
        // landing.
        if (_jumpPressDown == true)
        {
            _jumpPressDown = false;
            if (isGrounded == true)
            {
                Rpc_Jump();
            }
        }
        // An attack needs a sword and no attack already in progress. Without a sword, holding Z
        // raises the guard instead.
        if (_actionPressDown == true)
        {
            _actionPressDown = false;
            if (hasSword == true)
            {
                if (_isAttacking == false)
                {
                    Rpc_Attack();
                }
            }
        }
        if (hasSword == false)
        {
            isBlock = _actionPressed;
        }
    }

    public override void Render()
    {
        // Uses the networked velocity, so the run animation also plays on remote copies.
        _animator.SetFloat("speed", Mathf.Abs(velocity.x));
    }

    #region 달리기연출
    
    void OnRun()
    {
        if(isGrounded)
        {
            CreateSpriteEffect("Run", transform.position);
        }
    }
    #endregion
    #region 충돌감지
    
    void OnChangeIsGround()
    {
        _animator.SetBool("isGrounded", isGrounded);
    }
    #endregion
    #region 점프연출
    
    /// <summary>
    /// Velocity is zeroed before the impulse so that every jump starts from rest. isGrounded is
    /// cleared at once so a second press cannot jump again before the next ground probe.
    /// </summary>
    [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
    private void Rpc_Jump()
    {
        if (HasStateAuthority)
        {
            isGrounded = false;
        }
        CreateSpriteEffect("Jump", transform.position);
        GameManager.instance.PlaySfx("Jump");
        _animator.SetTrigger("onJump");

        if (HasStateAuthority == true)
        {
            _rigidbody.velocity = Vector2.zero;
            _rigidbody.AddForce(Vector2.up * jumpPower, ForceMode2D.Impulse);
        }
    }
    #endregion
    #region 공격연출
    /// <summary>
    /// Runs on every peer, so each one marks _isAttacking. The start time is stored so it can be
    /// sent with a hit and compared with the defender's parry time.
    /// </summary>
    [Rpc(RpcSources.StateAuthority, RpcTargets.All)]
    private void Rpc_Attack()
    {
        _isAttacking = true;
        CreateSpriteEffect("Eye", transform.position, 0.5f, transform);
        GameManager.instance.PlaySfx("Attack");
        _attackBeginTime = Runner.SimulationTime;
        _animator.SetTrigger("onAttack");
    }
    void OnSlash()
    {
        GameManager.instance.PlaySfx("Woosh");
    }
    /// <summary>
    /// Only the owner checks for the hit. If its attack box touches the enemy's body collider, it
    /// sends Rpc_Hit to the enemy's state authority.
    /// </summary>
    void OnAttack()
    {
        if (HasStateAuthority == false)
        {
            return;
        }

        if(Room.isReady)
        {
            var enemy = Room.instance.enemy;
            if(enemy._collider.IsTouching(_attackCheckCollider))
            {
                CreateSpriteEffect("Hit", _hitPos.position);
                enemy.Rpc_Hit(enemy.Object.StateAuthority, this, _attackBeginTime);
            }
        }        
    }
    /// <summary>
    /// Clears the attack lock so FixedUpdateNetwork can start the next attack.
    /// </summary>
    void OnLateAttack()
    {
        _isAttacking = false;
    }
    #endregion
    #region 피격연출
    /// <summary>
    /// Runs on the defender's authority. An attack that began before the defender's last parry
    /// disarms the attacker: a parry at 10.2 against an attack begun at 10.0 disarms. Otherwise a
    /// raised guard blocks and anything else kills. _parryingTime starts at float.MinValue, so no
    /// disarm is possible before the first parry.
    /// </summary>
    [Rpc(RpcSources.All, RpcTargets.All)]
    private void Rpc_Hit([RpcTarget] PlayerRef player, Player attacker, float attackBeginTime, RpcInfo info = default)
    {
        if(attackBeginTime < _parryingTime)
        {
            GameManager.instance.PlaySfx("Disarmed");
            CreateSpriteEffect("Hit", attacker._hitPos.position);
            attacker.Rpc_Disarmed(info.Source);
        }
        else if(isBlock == true)
        {
            Blocked(attacker);
        }
        else
        {
            Dead(attacker);
        }
        
    }
    #endregion
    #region 방어
    private const float DodgeableDuration = 0.15f;
    private const float ParryingCooldown = 0.5f;
    private float _shieldUpTime = float.MinValue;
    private float _parryingTime = float.MinValue;
    /// <summary>
    /// Raising the guard records the time. Releasing it within 0.15 s counts as a parry, but only
    /// if more than 0.5 s have passed since the last one. For example, raised at 3.00 and released
    /// at 3.10 with the last parry before 2.60 gives a parry at 3.10. Nothing is recorded unless
    /// the status is Normal.
    /// </summary>
    void OnChangeIsBlock()
    {
        _animator.SetBool("isBlock", isBlock);
        if (status != Status.Normal)
        {
            return;
        }
        if (isBlock)
        {
            _shieldUpTime = Runner.SimulationTime;
        }
        else
        {
            if(Runner.SimulationTime < _shieldUpTime + DodgeableDuration && _parryingTime + ParryingCooldown < Runner.SimulationTime)
            {
                _parryingTime = Runner.SimulationTime;
                _animator.SetTrigger("onParrying");
            }
        }
    }
    #endregion
    public float knockbackPower;
    #region 넉백
    private void Knockback(float directionX, float directionY)
    {
        Knockback(new Vector2(directionX, directionY));
    }
    /// <summary>
    /// Vertical speed is zeroed first so the push does not depend on earlier motion. The direction
    /// is normalized, so (1, 1) becomes about (0.707, 0.707) times knockbackPower.
    /// </summary>
    private void Knockback(Vector2 direction)
    {
        isGrounded = false;
        _rigidbody.velocity = Vector2.zero;
        _rigidbody.AddForce(direction.normalized * knockbackPower, ForceMode2D.Impulse);
    }
    #endregion
    /// <summary>
    /// Sent to the attacker's own authority using the hit RPC's source. The attacker is pushed
    /// opposite its facing and stunned, loses its sword, and a new sword one level higher is
    /// spawned at the sword spawn point.
    /// </summary>
    [Rpc(RpcSources.All, RpcTargets.All)]
    private void Rpc_Disarmed([RpcTarget] PlayerRef player)
    {
        CreateSpriteEffect("Hit", _hitPos.position);
        GameManager.instance.PlaySfx("Disarmed");
        Knockback(transform.localScale.x * -1f, 1);
        status = Status.Stun;
        hasSword = false;
        var spawnedObject = Runner.Spawn(_swordPrefab, _swordSpawnPos.position);
        if (spawnedObject.TryGetComponent(out Sword sword))
        {
            sword.level = level + 1;
        }
    }
    private void Blocked(Player attacker)
    {
        // Pushes the defender away from the attacker: an attacker on the left sends it right and
        // up.
        Knockback(attacker.transform.position.x < transform.position.x ? 1 : -1, 1);
        status = Status.Blocked;
    }

    void OnStandUp()
    {
        // Returns to Normal after Stun, Blocked or Dead, which lets Update and FixedUpdateNetwork
        // take input again.
        status = Status.Normal;
    }

    private void Dead(Player attacker)
    {
        // Same push away from the attacker as a block, but the status becomes Dead.
        Knockback(attacker.transform.position.x < transform.position.x ? 1 : -1, 1);
        status = Status.Dead;
    }
}
