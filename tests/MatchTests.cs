/*
 * Plays full online matches against the scripted Opponent: joining at the sign, the waiting,
 * found, countdown and play states, striking, blocking, parrying, leaving, and the return to the
 * lobby with streak labels updated. Join, PlayMatch and UntilPlay chain the lobby walk into a
 * running match. They poll State frame by frame with upper bounds, so a stuck state ends the loop
 * and fails the next assertion instead of hanging. Strike and the test bodies move the match
 * fighter by setting its transform directly rather than by walking.
 */
using System.Collections.Generic;
using System.Linq;
using Fusion;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class MatchTests : GameTest
{
    /// <summary>
    /// Text of GameManager's notice label, which carries the search and countdown messages.
    /// </summary>
    private static string Notice => Game.noticeLabel.text;
    /// <summary>
    /// Fighter and Foe are the match players held by Room.instance, separate from the lobby avatars
    /// Me and lobbyEnemy.
    /// </summary>
    private static Player Fighter => Room.instance.player;
    private static Player Foe => Room.instance.enemy;

    // Walks to the sign and starts the search.
    private static void Join()
    {
        Host.Step(1);
        // Waits at most 300 frames for the entrance walk to end, since a force-moving player would
        // not be steered by the arrow key.
        for (var i = 0; i < 300 && !(Me.isControllable && !Me.isForceMoving); i++) Host.Step(1);
        // 40 frames right from x=-4 reach the sign, where Return starts the search.
        Hold(KeyCode.RightArrow, 40);
        Hold(KeyCode.Return);
    }

    private static List<string> PlayMatch()
    {
        Join();
        return UntilPlay();
    }

    private static List<string> UntilPlay()
    {
        var notices = new List<string>();
        // Runs up to 1000 frames and stops early once the machine reaches Room_Play.
        for (var i = 0; i < 1000 && State is not Room_Play; i++)
        {
            Host.Step(1);
            // A notice is recorded only when it differs from the last one, so a "3" shown for many
            // frames appears once.
            if (notices.Count == 0 || notices[^1] != Notice) notices.Add(Notice);
        }
        return notices;
    }

    // Our fighter takes the match's sword, then strikes the opponent from where its attack box reaches.
    private static void Strike()
    {
        // Standing on the match sword's x for two frames picks it up.
        Fighter.transform.position = new Vector3(Object.FindObjectOfType<Sword>().transform.position.x, 0);
        Host.Step(2);
        // From x=2.6 the attack reaches the foe standing at x=4; from the sword's position it does
        // not, as the attack test shows.
        Fighter.transform.position = new Vector3(2.6f, 0);
        Hold(KeyCode.Z);
        Host.Step(10);
    }

    [Fact]
    public void ReturnAtTheSignStartsTheSearch()
    {
        Host.Step(100);
        // Return pressed before walking to the sign starts nothing.
        Hold(KeyCode.Return);
        Assert.False(Game.isPvpRunning);
        Hold(KeyCode.RightArrow, 40);
        var label = Object.FindObjectOfType<Sign>().GetComponentsInChildren<Text>()[0];
        Assert.Equal("[ENTER]\n참가하기", label.text);
        var lobbySword = Object.FindObjectOfType<Sword>();
        Hold(KeyCode.Return);
        Assert.True(Game.isPvpRunning);
        Assert.True(lobbySword == null);
        Assert.Equal("상대 찾는중", Notice);
        // The search opens a new runner, the last in NetworkRunner.instances, for a two-player
        // session in which we are the shared-mode master client.
        Assert.Equal(2, NetworkRunner.instances[^1].SessionInfo.MaxPlayers);
        Assert.True(NetworkRunner.instances[^1].IsSharedModeMasterClient);
        Assert.IsType<Room_Wait>(State);
        // With no second player yet, the room is still waiting 50 frames later.
        Host.Step(50);
        Assert.IsType<Room_Wait>(State);
        // The camera moves to (0,-3) and zooms to size 1.5 while the title fades out.
        Near(0, -3, Camera.main.transform.position);
        Assert.Equal(1.5f, Camera.main.orthographicSize, 2);
        Assert.Equal(0, Game.titleUI.alpha);
        Near(-1, 0, Me.transform.position);
        Assert.False(label.gameObject.activeSelf);
    }

    [Fact]
    public void ASearchThatCannotStartReturnsToTheLobby()
    {
        Host.Step(1);
        // failReason is static and shared by every test, so it is cleared right after Join.
        NetworkRunner.failReason = "unreachable";
        Join();
        NetworkRunner.failReason = null;
        Assert.False(Game.isPvpRunning);
        // A failed start leaves an empty notice, and the lobby sword and control come back.
        Assert.Equal("", Notice);
        Host.Step(100);
        Assert.True(Me.isControllable);
        Assert.True(Object.FindObjectOfType<Sword>() != null);
    }

    [Fact]
    public void AnInitReportBeforeOursStillCounts()
    {
        Join();
        for (var i = 0; i < 300 && State is not Room_Found; i++) Host.Step(1);
        // The opponent's non-public _me field holds the remote player's PlayerRef.
        var remote = (PlayerRef)Get(opponent, "_me");
        opponent.gameObject.SetActive(false);
        // With the opponent deactivated, its init report is sent by hand as a remote RPC into our
        // Room_Init while we are still in Room_Found.
        NetworkRunner.instances[^1].RemoteRpc(remote, Room.instance.GetComponent<Room_Init>(), "Rpc_InitDone", remote);
        for (var i = 0; i < 300 && State is not Room_Ready; i++) Host.Step(1);
        Assert.IsType<Room_Ready>(State);
    }

    [Fact]
    public void EscapeWhileWaitingCancelsTheSearch()
    {
        Join();
        Host.Step(10);
        // Escape during Room_Wait stops the session, clears the room and the notice, and restores
        // the lobby sword.
        Hold(KeyCode.Escape);
        Assert.False(Game.isPvpRunning);
        Assert.False(Room.isReady);
        Assert.Equal("", Notice);
        Assert.True(Object.FindObjectOfType<Sword>() != null);
        Host.Step(100);
        // After 100 frames the camera is back at (0,0) with size 5, the title is visible and the
        // player is at -4 with control.
        Near(0, 0, Camera.main.transform.position);
        Assert.Equal(5, Camera.main.orthographicSize, 2);
        Assert.Equal(1, Game.titleUI.alpha);
        Near(-4, 0, Me.transform.position);
        Assert.True(Me.isControllable);
    }

    [Fact]
    public void MatchRunsThroughItsStatesAndAWinReturnsToTheLobby()
    {
        Join();
        // 52 frames after Join the second player is found and the session is closed.
        Host.Step(52);
        Assert.IsType<Room_Found>(State);
        Assert.False(NetworkRunner.instances[^1].SessionInfo.IsOpen);
        Host.Step(50);
        // The lobby enemy walks in to x=1.
        Near(1, 0, Game.lobbyEnemy.transform.position);
        var notices = UntilPlay();
        // The countdown notices in order, starting from the empty notice.
        Assert.Equal(new[] { "", "3", "2", "1", "START" }, notices);
        Assert.False(Me.gameObject.activeSelf);
        Assert.False(Game.lobbyEnemy.gameObject.activeSelf);
        Assert.True(Fighter.isControllable);
        Assert.NotNull(Object.FindObjectOfType<Sword>());
        // The foe faces left: localScale.x is -1, checked as -1 + 1 == 0.
        Assert.Equal(0f, Foe.transform.localScale.x + 1);
        Host.Step(50);
        Assert.Equal("", Notice);
        Near(4, 0, Foe.transform.position);

        Strike();
        Assert.IsType<Room_Result>(State);
        // The kill puts the room in Room_Result with time slowed to 0.2.
        Assert.Equal(0.2f, Time.timeScale);
        var frames = 0;
        for (; frames < 300 && Game.isPvpRunning; frames++) Host.Step(1);
        // The result lasts 140 to 150 frames before the match ends and the time scale is back to
        // 1.
        Assert.InRange(frames, 140, 150);
        Assert.Equal(1, Time.timeScale);
        Assert.False(Game.isPvpRunning);
        Assert.Equal("1연승", Game.playerInfoList[0].winCountLabel.text);
        Assert.Equal("", Game.playerInfoList[1].winCountLabel.text);
        // Me reappears at the fighter's last x, 2.6, and then walks back to -4.
        Near(2.6f, 0, Me.transform.position);
        Host.Step(200);
        Near(-4, 0, Me.transform.position);
        Assert.True(Me.isControllable);
        Assert.Equal(1, Game.titleUI.alpha);
        Assert.NotNull(Object.FindObjectOfType<Sword>());

        PlayMatch();
        // A second match won by the opponent leaving also counts, raising the streak label to 2연승.
        opponent.Leave();
        Host.Step(160);
        Assert.Equal("2연승", Game.playerInfoList[0].winCountLabel.text);
    }

    [Fact]
    public void AttackWithTheSwordStrikesOnceUntilTheClipEndsAndKills()
    {
        PlayMatch();
        // Picks up the sword but stays out of the foe's reach.
        Fighter.transform.position = new Vector3(Object.FindObjectOfType<Sword>().transform.position.x, 0);
        Host.Step(2);
        var heard = AudioSource.played.Count;
        Hold(KeyCode.Z);
        Host.Step(1);
        Assert.True(Effect("Eye"));
        // Pressed mid-swing, so no second Attack is heard: only Attack and Woosh.
        Hold(KeyCode.Z);
        Host.Step(10);
        Assert.Equal(new[] { "Attack", "Woosh" }, Sounds(heard));
        // After the clip ends a new attack starts, giving the second Attack in the log.
        Hold(KeyCode.Z);
        Host.Step(1);
        Assert.Equal(2, Sounds(heard).Count(s => s == "Attack"));
        Host.Step(20);
        // None of these swings reached the foe.
        Assert.False(Foe.isDead);

        heard = AudioSource.played.Count;
        // From x=2.6 the blow lands: Hit sound, Hurt effect, dead foe and Room_Result.
        Fighter.transform.position = new Vector3(2.6f, 0);
        Hold(KeyCode.Z);
        Host.Step(10);
        Assert.True(Foe.isDead);
        Assert.Contains("Hit", Sounds(heard));
        Assert.True(Effect("Hurt"));
        Assert.IsType<Room_Result>(State);
    }

    [Fact]
    public void OpponentLeavingDuringPlayIsAWin()
    {
        PlayMatch();
        opponent.Leave();
        Host.Step(1);
        Assert.IsType<Room_Result>(State);
        Host.Step(160);
        Assert.False(Game.isPvpRunning);
        Assert.Equal("1연승", Game.playerInfoList[0].winCountLabel.text);
    }

    [Fact]
    public void BlowIsBlockedParriedIntoADisarmOrKillsUs()
    {
        PlayMatch();
        var runner = Fighter.Runner;
        // Despawning the match sword leaves our fighter unarmed.
        runner.Despawn(Object.FindObjectOfType<Sword>().Object);
        Fighter.transform.position = new Vector3(3.2f, 0);
        var heard = AudioSource.played.Count;
        // The opponent swings while Z is held for 15 frames; a held Z blocks, playing Block with a
        // Hit effect and pushing us left of 3.2.
        opponent.Hit();
        Input.Press(KeyCode.Z);
        Host.Step(15);
        Input.Release(KeyCode.Z);
        Assert.Equal("Blocked", Get(Fighter, "status").ToString());
        Assert.Contains("Block", Sounds(heard));
        Assert.True(Effect("Hit"));
        Assert.True(Fighter.transform.position.x < 3.2f);
        // The Blocked status clears within 30 frames.
        Host.Step(30);
        Assert.Equal("Normal", Get(Fighter, "status").ToString());

        Fighter.transform.position = new Vector3(3.2f, 0);
        heard = AudioSource.played.Count;
        opponent.Hit();
        // A 3-frame press parries instead: the foe is disarmed and stunned and drops a sword whose
        // level is the foe's level plus one.
        Hold(KeyCode.Z, 3);
        Host.Step(15);
        Assert.Contains("Disarmed", Sounds(heard));
        Assert.Equal("Stun", Get(Foe, "status").ToString());
        var dropped = Object.FindObjectOfType<Sword>();
        Assert.Equal(Foe.level + 1, dropped.level);
        runner.Despawn(dropped.Object);
        // The foe's stun ends within 60 frames.
        Host.Step(60);
        Assert.Equal("Normal", Get(Foe, "status").ToString());

        // Standing 0.8 left of the foe with no input, the blow kills us.
        Fighter.transform.position = Foe.transform.position - new Vector3(0.8f, 0);
        opponent.Hit();
        Host.Step(15);
        Assert.True(Fighter.isDead);
        for (var i = 0; i < 300 && Game.isPvpRunning; i++) Host.Step(1);
        // A loss resets our label to 도전자, and Me starts again from x=-8 as in the opening walk.
        Assert.Equal("도전자", Game.playerInfoList[0].winCountLabel.text);
        Near(-8, 0, Me.transform.position);
    }

    [Fact]
    public void StreakLabelsFollowBothFighters()
    {
        Host.Step(1);
        // Setting winCount updates our label at once.
        Game.winCount = 2;
        Assert.Equal("2연승", Game.playerInfoList[0].winCountLabel.text);
        PlayMatch();
        Assert.Equal("도전자", Game.playerInfoList[1].winCountLabel.text);
        // Foe's winCount is non-public, so it is set by reflection, and the label follows on the
        // next frame.
        typeof(Player).GetProperty("winCount", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(Foe, 3);
        Host.Step(1);
        Assert.Equal("3연승", Game.playerInfoList[1].winCountLabel.text);
    }
}
