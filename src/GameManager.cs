/*
 * Runs a two-player match scene through one singleton MonoBehaviour that uses two Fusion runners:
 * a single-player runner for the lobby and a separate shared-mode runner for a match. Start resets
 * the win count and calls StartLobby, which spawns the local player, a hidden enemy and a sword.
 * StartGame walks the player to the match spot, despawns the lobby sword and opens a two-player
 * shared session whose master client spawns the room. Shutdown and RestartLobby end a match and
 * bring the player back past the wall, whose collider trigger flag acts as an open or closed gate.
 * The class also handles camera tweens, view flipping and a round-robin pool of sound-effect
 * sources.
 */
using System.Collections.Generic;
using DG.Tweening;
using Fusion;
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.UI;

public class GameManager : MonoBehaviour
{
    private static GameManager _instance;
    /// <summary>
    /// Resolves the instance lazily: it first searches the scene, then falls back to a new
    /// GameObject with the component added, so callers never get null.
    /// </summary>
    public static GameManager instance {
        get
        {
            if (_instance == null)
            {
                _instance = FindObjectOfType<GameManager>();
                if (_instance == null)
                {
                    _instance = new GameObject().AddComponent<GameManager>();
                }
            }

            Assert.IsNotNull(_instance);
            return _instance;
        }
    }

    [SerializeField] private Collider2D _wallCollider; // 로비와 매치 공간사이 가로막고 있는 벽
    [field:SerializeField] public GameObject playerPrefab { get; private set; }
    [field:SerializeField] public GameObject enemyPrefab { get; private set; }
    /// <summary>
    /// The wall counts as open while its collider is a trigger, because bodies then pass through it
    /// instead of colliding.
    /// </summary>
    public bool isWallOpen {
        get
        {
            return _wallCollider.isTrigger;
        }
        set
        {
            _wallCollider.isTrigger = value;
        }
    }
    public Player lobbyPlayer { get; private set; }
    public Player lobbyEnemy { get; private set; }
    
    NetworkRunner _lobbyRunner;
    [SerializeField] private GameObject _lobbySwordPrefab;
    NetworkObject _lobbySword;
    public async void StartLobby()
    {
        var obj = new GameObject("NetworkRunner");
        _lobbyRunner = obj.AddComponent<NetworkRunner>();
        var result = await _lobbyRunner.StartGame(new StartGameArgs
        {
            GameMode = GameMode.Single
        });

        if (result.Ok == true)
        {
            // Slot 0 belongs to the local player. The wall opens so ForceMove can carry the player
            // from the spawn point to the ready point, and the callback closes the wall again when
            // the move finishes.
            if (_lobbyRunner.Spawn(playerPrefab, playerInfoList[0].spawnTr.position, null).TryGetComponent(out Player player))
            {
                _wallCollider.isTrigger = true;
                player.isControllable = true;
                player.ForceMove(playerInfoList[0].readyTr.position, () => _wallCollider.isTrigger = false);
                lobbyPlayer = player;
            }

            // The enemy spawns at slot 1's ready point but starts deactivated and uncontrollable,
            // and stays reachable through lobbyEnemy.
            if (_lobbyRunner.Spawn(enemyPrefab, playerInfoList[1].readyTr.position, null).TryGetComponent(out Player enemy))
            {
                enemy.isControllable = false;
                enemy.gameObject.SetActive(false);
                lobbyEnemy = enemy;
            }

            _lobbySword = _lobbyRunner.Spawn(_lobbySwordPrefab, swordPosition.position, null);
        }
    }
    
    /// <summary>
    /// Expects StartLobby to have succeeded, since lobbyPlayer and _lobbyRunner are used without
    /// checks. Setting slot 1's win count to -1 clears its label.
    /// </summary>
    public void RestartLobby()
    {
        isFlip = false;
        CameraMove(Vector3.zero, 5f, 1f);
        titleUI.DOFade(1f, 0.2f);
        
        isWallOpen = true;
        playerInfoList[1].winCount = -1;
        lobbyPlayer.gameObject.SetActive(true);
        lobbyPlayer.isControllable = false;
        lobbyPlayer.hasSword = false;
        lobbyPlayer.level = 0;
        // Control comes back and the wall closes only once the forced move completes, so the
        // player cannot act while walking.
        lobbyPlayer.ForceMove(playerInfoList[0].readyTr.position, () =>
        {
            lobbyPlayer.isControllable = true;
            isWallOpen = false;
        });
        _lobbySword = _lobbyRunner.Spawn(_lobbySwordPrefab, swordPosition.position, null);
    }
    
    [field:SerializeField] public List<PlayerInfo> playerInfoList { get; private set; }
    [field:SerializeField] public Transform swordPosition { get; private set; }
    
    [field:Header("UI")]
    [field:SerializeField] public CanvasGroup titleUI { get; private set; }
    [field:SerializeField] public Transform view { get; private set; }
    [field:SerializeField] public Text noticeLabel { get; private set; }

    private NetworkRunner _pvpRunner;
    /// <summary>
    /// The pvp runner field doubles as the running flag, and Shutdown clears it to null.
    /// </summary>
    public bool isPvpRunning => _pvpRunner != null;
    [SerializeField] private GameObject _roomPrefab;
    public async void StartGame()
    {
        lobbyPlayer.hasSword = false;
        lobbyPlayer.isControllable = false; // 조작 제한
        lobbyPlayer.ForceMove(playerInfoList[0].matchTr.position, null); // 매칭 포지션으로 이동
        if (_lobbySword != null)
            _lobbyRunner.Despawn(_lobbySword); // 로비에 있는 검 소멸디스폰
        CameraMove(new Vector3(0f, -3f), 1.5f, 1f);
        noticeLabel.text = "상대 찾는중";
        titleUI.DOFade(0f, 0.2f);
        
        var obj = new GameObject("NetworkRunner");
        _pvpRunner = obj.AddComponent<NetworkRunner>();
        
        var result = await _pvpRunner.StartGame(new StartGameArgs
        {
            GameMode = GameMode.Shared,
            PlayerCount = 2
        });
        
        if (result.Ok == true)
        {
            // Only the shared-mode master client spawns the room, so the two peers do not each
            // create one.
            if (_pvpRunner.IsSharedModeMasterClient)
            {
                _pvpRunner.Spawn(_roomPrefab, null, null);
            }
        }
        else
        {
            // On failure the runner is let go and the player walks back to the lobby.
            Debug.LogError(result.ShutdownReason);
            Shutdown();
            RestartLobby();
        }
    }

    private int _winCount;
    /// <summary>
    /// The setter also pushes the value to slot 0's label. For example, 3 shows a streak count and
    /// 0 shows the challenger text.
    /// </summary>
    public int winCount
    {
        get => _winCount;
        set
        {
            _winCount = value;
            playerInfoList[0].winCount = _winCount;
        }
    }
    
    private bool _isFlip;
    public bool isFlip
    {
        get => _isFlip;
        set
        {
            // The early return skips reapplying an unchanged state. A value of true turns the view
            // 180 degrees about Y to mirror the scene.
            if (_isFlip == value) return;

            _isFlip = value;
            view.rotation = Quaternion.Euler(0f, value ? 180f : 0f, 0f);
        }
    }
    
    public void CameraMove(Vector3 position, float size, float duration = 0.1f)
    {
        // Z is pinned at -10 whatever the passed vector holds, which keeps the camera in front of
        // the 2D plane.
        Camera.main.transform.DOLocalMove(new Vector3(position.x, position.y, -10f), duration);
        Camera.main.DOOrthoSize(size, duration);
    }
    
    public void Shutdown()
    {
        if (_pvpRunner != null)
        {
            _pvpRunner.Shutdown();
            _pvpRunner = null;
            // The camera reset and label clear run only when a pvp runner existed, so a second
            // call does nothing.
            instance.CameraMove(Vector3.zero, 5f, 1f);
            instance.noticeLabel.text = "";
        }
    }

    public const int maxSfxCount = 3; 
    private int _sfxIndex;
    private List<AudioSource> _sfxAudioSourceList = new List<AudioSource>();

    /// <summary>
    /// The sources are created in Awake, so sfxVolume (which reads source 0) and PlaySfx find a
    /// filled list before Start runs.
    /// </summary>
    private void Awake()
    {
        for (var i = 0; i < maxSfxCount; i++)
        {
            _sfxAudioSourceList.Add(gameObject.AddComponent<AudioSource>());
        }

        sfxVolume = 0.5f;
    }

    private void Start()
    {
        winCount = 0;
        StartLobby();
    }

    public float sfxVolume
    {
        get => _sfxAudioSourceList[0].volume;

        set
        {
            foreach (var i in _sfxAudioSourceList)
            {
                i.volume = value;
            }
        }
    }

    public void PlaySfx(string key)
    {
        // Loads the clip by key from a Sounds folder under Resources. A missing asset gives null,
        // which the overload ignores.
        PlaySfx(Resources.Load<AudioClip>($"Sounds/{key}"));
    }

    public void PlaySfx(AudioClip clip)
    {
        if (clip == null) return;
        
        // Sources are used round-robin. With 3 sources the index runs 0, 1, 2, 0, so a fourth call
        // reuses the first source, and PlayOneShot layers the new clip over whatever that source
        // is still playing.
        AudioSource source = _sfxAudioSourceList[_sfxIndex];
        _sfxIndex = (_sfxIndex + 1) % maxSfxCount;
        source.PlayOneShot(clip);
    }

    [System.Serializable]
    public class PlayerInfo
    {
        [field: SerializeField] public Transform spawnTr { get; private set; }
        [field: SerializeField] public Transform readyTr { get; private set; }
        [field: SerializeField] public Transform matchTr { get; private set; }
        
        [field: SerializeField] public Text winCountLabel { get; private set; }
        /// <summary>
        /// This property is write-only. Positive values show a streak count, zero shows the
        /// challenger text, and negative values clear the label.
        /// </summary>
        public int winCount
        {
            set
            {
                if (value > 0)
                    winCountLabel.text = $"{value}연승";
                else if (value == 0)
                    winCountLabel.text = "도전자";
                else
                    winCountLabel.text = "";
            }
        }
    }
}
