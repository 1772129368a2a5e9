/*
 * Drives the lobby through a simulated frame loop and checks movement, jumping, sword pickup and
 * landing, sound routing, sprite effects, background scrolling and parry timing. GameTest supplies
 * the shared plumbing. Every test advances the world with Host.Step and feeds keys through Input
 * with Hold. It reads the played-sound log through Sounds and reaches non-public members with Get.
 * Assertions read global singletons such as GameManager.instance and the static AudioSource.played
 * log, which is why parallel test execution is turned off for the whole assembly.
 */
using System.Linq;
using System.Reflection;
using Fusion;
using Fusion.Addons.FSM;
using UnityEngine;
using UnityEngine.U2D.Animation;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test plays the start's scene, built anew, through the frame loop.
public class GameTest
{
    /// <summary>
    /// xUnit constructs a fresh test-class instance per test, so this initializer runs once before
    /// each test body; MatchTests keeps the returned Opponent to drive the other side.
    /// </summary>
    protected readonly Opponent opponent = Scene.Build();
    protected static GameManager Game => GameManager.instance;
    protected static Player Me => Game.lobbyPlayer;
    /// <summary>
    /// Null whenever Room.isReady is false, so any "State is not X" loop condition stays true then;
    /// otherwise it is the current state of the machine held by the Room_Wait component.
    /// </summary>
    protected static StateBehaviour State => Room.isReady ? Room.instance.GetComponent<Room_Wait>().Machine.ActiveState : null;

    /// <summary>
    /// The key is down for exactly the given number of steps, then released without stepping, so
    /// the release only takes effect on the caller's next Step.
    /// </summary>
    protected static void Hold(KeyCode key, int frames = 1)
    {
        Input.Press(key);
        Host.Step(frames);
        Input.Release(key);
    }

    /// <summary>
    /// Callers pass an earlier AudioSource.played.Count as from to see only the clips played since
    /// then, in order.
    /// </summary>
    protected static string[] Sounds(int from = 0) => AudioSource.played.Skip(from).Select(p => p.clip.name).ToArray();
    /// <summary>
    /// Matches by GameObject name across every live SpriteEffect, so it cannot tell which owner
    /// created the effect.
    /// </summary>
    protected static bool Effect(string name) => Object.FindObjectsOfType<SpriteEffect>().Any(e => e.name == name);
    /// <summary>
    /// xUnit rounds both values to one decimal place before comparing, so -3.4 accepts -3.43 but
    /// not -3.46.
    /// </summary>
    protected static void Near(float x, float y, Vector3 position)
    {
        Assert.Equal(x, position.x, 1);
        Assert.Equal(y, position.y, 1);
    }

    // A private member of src/'s objects.
    protected static object Get(object target, string name)
    {
        // Only non-public instance members match, and private members declared on a base class of
        // the runtime type are not found through GetType().
        const BindingFlags all = BindingFlags.Instance | BindingFlags.NonPublic;
        var type = target.GetType();
        // The field is tried first; when there is no such field, or it holds null, the property
        // lookup runs, and GetValue on a missing property throws.
        return type.GetField(name, all)?.GetValue(target) ?? type.GetProperty(name, all).GetValue(target);
    }

    protected static Sword Spawn(float x, float y, Vector2 velocity)
    {
        // Spawns through the first runner using GameManager's non-public _lobbySwordPrefab;
        // velocity is assigned after spawning.
        var sword = NetworkRunner.instances[0].Spawn((GameObject)Get(Game, "_lobbySwordPrefab"), new Vector3(x, y)).GetComponent<Sword>();
        sword.GetComponent<Rigidbody2D>().velocity = velocity;
        return sword;
    }
}

public class LobbyTests : GameTest
{
    [Fact]
    public void StartWalksThePlayerThroughTheWallAndDropsTheSword()
    {
        // After one step the player stands at x=-8; 20 more steps open the wall, and by step 201
        // the entrance walk has ended at x=-4 with the wall closed and control given.
        Host.Step(1);
        Near(-8, 0, Me.transform.position);
        Host.Step(20);
        Assert.True(Game.isWallOpen);
        Host.Step(180);
        Assert.Equal("도전자", Game.playerInfoList[0].winCountLabel.text);
        Near(-4, 0, Me.transform.position);
        Assert.False(Game.isWallOpen);
        Assert.True(Me.isControllable);
        Assert.False(Game.lobbyEnemy.gameObject.activeSelf);
        Assert.Contains("SwordLand", Sounds());
        // A landed lobby sword sorts at -3, the same value the sorting test expects on flat
        // ground.
        Assert.Equal(-3, Object.FindObjectOfType<Sword>().GetComponent<SpriteRenderer>().sortingOrder);
        var sources = Game.GetComponentsInChildren<AudioSource>();
        Assert.Equal(3, sources.Length);
        Assert.All(sources, s => Assert.Equal(0.5f, s.volume));
    }

    [Fact]
    public void PlayerRunsTurnsStopsAtTheWallAndJumpsOnlyFromTheGround()
    {
        // 100 steps let the entrance walk finish before any input is given.
        Host.Step(100);
        Hold(KeyCode.RightArrow, 10);
        // Ten frames of running move the player from -4 to -3.4, so 0.06 per frame.
        Near(-3.4f, 0, Me.transform.position);
        Assert.Equal(1, Me.transform.localScale.x);
        Assert.True(Effect("Run"));
        // At 0.06 per frame, 100 frames left would reach -9.4; ending at -5.4 shows the wall
        // stopped the run.
        Hold(KeyCode.LeftArrow, 100);
        Near(-5.4f, 0, Me.transform.position);
        Assert.Equal(-1, Me.transform.localScale.x);

        var heard = AudioSource.played.Count;
        Hold(KeyCode.X);
        Host.Step(2);
        Assert.True(Effect("Jump"));
        Host.Step(20);
        Assert.True(Me.transform.position.y > 1);
        // This press comes while still above y=1, and the exact sound list below shows it started
        // no jump.
        Hold(KeyCode.X);
        Host.Step(80);
        Assert.Equal(new[] { "Jump" }, Sounds(heard));
        Near(-5.4f, 0, Me.transform.position);
        // Back on the ground at y=0, so this press jumps again.
        Hold(KeyCode.X);
        Host.Step(2);
        Assert.Equal(new[] { "Jump", "Jump" }, Sounds(heard));
    }

    [Fact]
    public void WalkingOntoTheSwordEquipsIt()
    {
        Host.Step(100);
        var sword = Object.FindObjectOfType<Sword>();
        // One frame of right arrow at a time, at most 200, stopping as soon as the sword is held.
        for (var i = 0; i < 200 && !Me.hasSword; i++) Hold(KeyCode.RightArrow);
        Assert.Contains("PickUp", Sounds());
        Assert.True(Effect("LevelUp"));
        Assert.Equal(1, Me.level);
        Assert.Equal("P1Armed", Me.GetComponent<SpriteLibrary>().spriteLibraryAsset.name);
        // Unity's overloaded == reports a destroyed object as null, so this checks the sword was
        // removed on pickup.
        Assert.True(sword == null);
    }

    [Fact]
    public void SwordPickedUpInItsFirstSecondIsLocked()
    {
        Host.Step(100);
        var sword = Spawn(0, 5, Vector2.zero);
        Assert.False(sword.isLocked);
        // This pickup happens right after spawning, inside the sword's first second.
        sword.Rpc_PickUp(Me);
        Assert.True(Me.hasSword);
        Assert.True(sword.isLocked);
        // A locked sword refuses the second pickup, so the lobby enemy stays unarmed.
        sword.Rpc_PickUp(Game.lobbyEnemy);
        Assert.False(Game.lobbyEnemy.hasSword);
    }

    [Fact]
    public void SwordSortsByWhereItLandsAndRingsOnWalls()
    {
        Host.Step(1);
        var heard = AudioSource.played.Count;
        // Three swords: one dropped over the hill at x=6.5, one rising from near the ground, and
        // one moving right from x=9.5 toward the wall.
        var onHill = Spawn(6.5f, 2, Vector2.zero);
        var rising = Spawn(0, 0.3f, new Vector2(0, 3));
        Spawn(9.5f, 3, new Vector2(5, 0));
        Host.Step(1);
        // While rising, the sword sorts at 0 and has not played the landing sound.
        Assert.Equal(0, rising.GetComponent<SpriteRenderer>().sortingOrder);
        Assert.DoesNotContain("SwordLand", Sounds(heard));
        Host.Step(60);
        // Landing on the hill gives -8, while flat ground gives -3.
        Assert.Equal(-8, onHill.GetComponent<SpriteRenderer>().sortingOrder);
        Assert.Equal(-3, rising.GetComponent<SpriteRenderer>().sortingOrder);
        Assert.Contains("SwordWall", Sounds(heard));
    }

    [Fact]
    public void SfxTakeTheThreeSourcesInTurn()
    {
        Host.Step(1);
        var heard = AudioSource.played.Count;
        // The unknown key plays nothing, so only four clips are logged.
        foreach (var key in new[] { "Jump", "Unknown", "Hit", "Block", "Attack" }) Game.PlaySfx(key);
        var played = AudioSource.played.Skip(heard).ToArray();
        Assert.Equal(new[] { "Jump", "Hit", "Block", "Attack" }, Sounds(heard));
        // The first three plays land on three different sources, and the fourth reuses the first
        // one's source.
        Assert.Equal(3, played.Take(3).Select(p => p.source).Distinct().Count());
        Assert.Same(played[0].source, played[3].source);
        // Setting sfxVolume updates every child source at once.
        Game.sfxVolume = 0.2f;
        Assert.All(Game.GetComponentsInChildren<AudioSource>(), s => Assert.Equal(0.2f, s.volume));
    }

    [Fact]
    public void SpriteEffectIsPlacedFacedSortedPlayedAndGone()
    {
        Host.Step(100);
        // Running left flips the player to localScale.x -1, which the effect is expected to copy.
        Hold(KeyCode.LeftArrow, 5);
        var effect = Me.CreateSpriteEffect("Eye", new Vector3(1, 2), 0.5f, Me.transform);
        Assert.Equal("Eye", effect.name);
        Near(1, 2, effect.transform.position);
        Assert.Equal(-1, effect.transform.localScale.x);
        Assert.Same(Me.transform, effect.transform.parent);
        // One above the player's renderer, so the effect draws in front of it.
        Assert.Equal(Me.spriteRenderer.sortingOrder + 1, effect.GetComponent<SpriteRenderer>().sortingOrder);
        Assert.Equal("Eye", effect.animator.clip);
        // The effect is still present after 24 frames and destroyed by frame 26.
        Host.Step(24);
        Assert.True(effect != null);
        Host.Step(2);
        Assert.True(effect == null);
    }

    [Fact]
    public void BackgroundScrollsAndWrapsByHalfItsWidth()
    {
        var background = Object.FindObjectOfType<RepeatingBackground>().transform;
        // 50 steps move it to -0.5, so it scrolls left by 0.01 per step.
        Host.Step(50);
        Assert.Equal(-0.5f, background.localPosition.x, 2);
        // One step takes -9.995 to -10.005, past the -10 edge, and the wrap adds 20 to land at
        // 9.995.
        background.localPosition = new Vector3(-9.995f, 3);
        Host.Step(1);
        Assert.Equal(9.995f, background.localPosition.x, 2);
        // From 10.5 one step gives 10.49, beyond +10, so 20 is subtracted to give -9.51.
        background.localPosition = new Vector3(10.5f, 3);
        Host.Step(1);
        Assert.Equal(-9.51f, background.localPosition.x, 2);
    }

    [Fact]
    public void ParryNeedsAQuickReleaseAndCoolsDown()
    {
        Host.Step(100);
        // A 10-frame hold is too long to parry, so _parryingTime keeps its initial float.MinValue.
        Hold(KeyCode.Z, 10);
        Host.Step(2);
        Assert.Equal(float.MinValue, Get(Me, "_parryingTime"));
        // A 3-frame press parries and records a positive time.
        Hold(KeyCode.Z, 3);
        Host.Step(2);
        var parried = (float)Get(Me, "_parryingTime");
        Assert.True(parried > 0);
        Host.Step(5);
        // Seven frames after the parry a new one is refused, leaving the stored time unchanged.
        Hold(KeyCode.Z, 3);
        Host.Step(2);
        Assert.Equal(parried, Get(Me, "_parryingTime"));
        Host.Step(20);
        // After 20 more frames the cooldown is over and a later time is stored.
        Hold(KeyCode.Z, 3);
        Host.Step(2);
        Assert.True((float)Get(Me, "_parryingTime") > parried + 0.5f);
    }
}
