// The start: builds the scene, then runs the frame loop on commands read from standard input, one a line:
// a key and how many frames to hold it (default 1), `wait N` frames, the opponent's `hit` and `leave`.
// After each line it prints one status line.
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

Console.OutputEncoding = Encoding.UTF8;
var opponent = Scene.Build();
var heard = 0;
string line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    var frames = words.Length > 1 && int.TryParse(words[1], out var n) ? n : 1;
    if (words[0] == "wait") Host.Step(frames);
    else if (words[0] == "hit") opponent.Hit();
    else if (words[0] == "leave") opponent.Leave();
    else if (Enum.TryParse(words[0], out KeyCode key))
    {
        Input.Press(key);
        Host.Step(frames);
        Input.Release(key);
    }
    else
    {
        Console.WriteLine($"unknown command: {line}");
        continue;
    }
    Console.WriteLine(Status());
}

string Status()
{
    var game = GameManager.instance;
    var inMatch = Room.isReady && Room.instance.player != null;
    var sign = UnityEngine.Object.FindObjectOfType<Sign>().GetComponentsInChildren<Text>().FirstOrDefault();
    var sounds = AudioSource.played.Skip(heard).Select(p => p.clip.name).ToList();
    heard = AudioSource.played.Count;
    return $"t={Time.time:F2} notice=\"{game.noticeLabel.text}\" sign=\"{sign?.text.Replace("\n", "\\n") ?? "(hidden)"}\""
        + $" streaks=\"{game.playerInfoList[0].winCountLabel.text}\"/\"{game.playerInfoList[1].winCountLabel.text}\""
        + $" title={game.titleUI.alpha:F2} me={Fighter(inMatch ? Room.instance.player : game.lobbyPlayer)}"
        + $" foe={Fighter(inMatch ? Room.instance.enemy : game.lobbyEnemy)} sounds=[{string.Join(",", sounds)}]";
}

static string Fighter(Player p) => p == null ? "none" : !p.gameObject.activeInHierarchy ? "hidden"
    : $"({p.transform.position.x:F2},{p.transform.position.y:F2}) {typeof(Player).GetProperty("status", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(p)}"
      + $" armed={p.hasSword} lv={p.level}";
