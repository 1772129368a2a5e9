// The engine's part of the start: builds in code the scene and the prefabs that the engine would load from
// the game's assets (no art: renderers and sprite libraries are blank).
using System;
using System.Collections.Generic;
using System.Reflection;
using Fusion;
using UnityEngine;
using UnityEngine.U2D.Animation;
using UnityEngine.UI;

public static class Scene
{
    // When the player's attack clip sends OnAttack, at attack speed 1.
    public const float attackHitTime = 0.25f;

    // Sets a serialized field, as the engine's loader does, and returns the target.
    public static T Set<T>(this T target, string field, object value)
    {
        const BindingFlags all = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        for (var t = target.GetType(); t != null; t = t.BaseType)
            if ((t.GetField(field, all) ?? t.GetField($"<{field}>k__BackingField", all)) is { } f)
            {
                f.SetValue(target, value);
                return target;
            }
        throw new MissingFieldException(target.GetType().Name, field);
    }

    private static GameObject Make(string name, Transform parent, float x, float y, int layer = 0)
    {
        var go = new GameObject(name) { layer = layer };
        go.transform.parent = parent;
        go.transform.position = new Vector3(x, y);
        return go;
    }

    private static BoxCollider2D Box(GameObject go, float width, float height, float offsetX = 0, float offsetY = 0, bool trigger = false)
    {
        var box = go.AddComponent<BoxCollider2D>();
        box.size = new Vector2(width, height);
        box.offset = new Vector2(offsetX, offsetY);
        box.isTrigger = trigger;
        return box;
    }

    private static Text Label(string name, string text = "")
    {
        var label = Make(name, null, 0, 0).AddComponent<Text>();
        label.text = text;
        return label;
    }

    // Builds a new scene in place of the last one, and returns the opponent that the start plays.
    public static Opponent Build()
    {
        Host.Reset();
        var assets = new GameObject("Assets");
        assets.SetActive(false);

        var effect = Make("SpriteEffect", assets.transform, 0, 0);
        effect.AddComponent<SpriteEffect>()
            .Set("spriteRenderer", effect.AddComponent<SpriteRenderer>())
            .Set("animator", effect.AddComponent<Animator>());

        var sword = Make("Sword", assets.transform, 0, 0, 7);
        sword.AddComponent<NetworkObject>();
        Box(sword, 0.4f, 1f, trigger: true);
        var swordPhysics = Make("Physics", sword.transform, 0, 0, 11);
        Box(swordPhysics, 0.2f, 0.6f);
        swordPhysics.AddComponent<SwordPhysics>();
        sword.AddComponent<Sword>()
            .Set("_spriteRenderer", sword.AddComponent<SpriteRenderer>())
            .Set("_animator", sword.AddComponent<Animator>())
            .Set("_rigidbody", sword.AddComponent<Rigidbody2D>())
            .Set("_power", 4f)
            .Set("_usePower", true);

        var controller = new AnimatorController();
        controller.defaults["attackSpeed"] = 1;
        controller.clips.AddRange(new[]
        {
            new AnimatorController.Clip { name = "Attack", trigger = "onAttack", speedBy = "attackSpeed", length = 0.5f,
                events = new[] { (0.1f, "OnSlash"), (attackHitTime, "OnAttack"), (0.5f, "OnLateAttack") } },
            new AnimatorController.Clip { name = "Stun", trigger = "onChangeStatus", whenInt = "status", intValue = 1, length = 0.6f,
                events = new[] { (0.6f, "OnStandUp") } },
            new AnimatorController.Clip { name = "Blocked", trigger = "onChangeStatus", whenInt = "status", intValue = 2, length = 0.4f,
                events = new[] { (0.4f, "OnStandUp") } },
            new AnimatorController.Clip { name = "Dead", trigger = "onChangeStatus", whenInt = "status", intValue = 3, length = 0.5f },
            new AnimatorController.Clip { name = "Run", loopWhile = "speed", length = 0.4f, events = new[] { (0.1f, "OnRun"), (0.3f, "OnRun") } },
        });

        var player = Make("Player", assets.transform, 0, 0, 8);
        player.AddComponent<NetworkObject>();
        var animator = player.AddComponent<Animator>();
        animator.controller = controller;
        player.AddComponent<Player>()
            .Set("_animator", animator)
            .Set("_rigidbody", player.AddComponent<Rigidbody2D>())
            .Set("_collider", Box(player, 0.8f, 1.6f, 0, 0.8f))
            .Set("spriteRenderer", player.AddComponent<SpriteRenderer>())
            .Set("SpriteEffectPrefab", effect.GetComponent<SpriteEffect>())
            .Set("_spriteLibrary", player.AddComponent<SpriteLibrary>())
            .Set("_p1NormalSpriteLibraryAsset", new SpriteLibraryAsset { name = "P1Normal" })
            .Set("_p1ArmedSpriteLibraryAsset", new SpriteLibraryAsset { name = "P1Armed" })
            .Set("_p2NormalSpriteLibraryAsset", new SpriteLibraryAsset { name = "P2Normal" })
            .Set("_p2ArmedSpriteLibraryAsset", new SpriteLibraryAsset { name = "P2Armed" })
            .Set("speed", 3f)
            .Set("_groundCheckColldier", Box(Make("GroundCheck", player.transform, 0, 0, 8), 0.6f, 0.1f, 0, 0.05f, true))
            .Set("_groundLayerMask", (LayerMask)1)
            .Set("jumpPower", 7f)
            .Set("_attackCheckCollider", Box(Make("Attack", player.transform, 0, 0, 8), 0.8f, 0.8f, 0.7f, 0.8f, true))
            .Set("_hitPos", Make("HitPos", player.transform, 0.5f, 1f).transform)
            .Set("_swordPrefab", sword)
            .Set("_swordSpawnPos", Make("SwordSpawnPos", player.transform, 0, 2f).transform)
            .knockbackPower = 4;

        var room = Make("Room", assets.transform, 0, 0);
        room.AddComponent<NetworkObject>();
        room.AddComponent<Room>();
        room.AddComponent<Room_Wait>();
        room.AddComponent<Room_Found>();
        room.AddComponent<Room_Init>();
        room.AddComponent<Room_Ready>().Set("_playerPrefab", player).Set("_swordPrefab", sword);
        room.AddComponent<Room_Play>();
        room.AddComponent<Room_Result>();

        // The scene: ground whose top (y 0) is the height of every point, the wall between slot 0's spawn
        // and ready points, walls on layer 10 at both ends.
        Make("Main Camera", null, 0, 0).AddComponent<Camera>().transform.position = new Vector3(0, 0, -10);
        var view = Make("View", null, 0, 0).transform;
        Box(Make("Ground", view, 0, -1), 24, 2);
        Box(Make("Hill", view, 6.5f, 0.25f), 1, 0.5f);
        Box(Make("Wall", view, -10.5f, 4, 10), 1, 10);
        Box(Make("Wall", view, 10.5f, 4, 10), 1, 10);
        var gate = Box(Make("Gate", view, -6, 3, 10), 0.4f, 6);
        var sign = Make("Sign", view, -1.5f, 0.75f, 9);
        Box(sign, 1, 1.5f, trigger: true);
        var signLabel = Make("Label", sign.transform, -1.5f, 2).AddComponent<Text>();
        sign.AddComponent<Sign>().Set("_label", signLabel);
        var background = Make("Background", null, 0, 3);
        background.AddComponent<SpriteRenderer>().size = new Vector2(40, 10);
        background.AddComponent<RepeatingBackground>().Set("_speed", -0.5f);

        GameManager.PlayerInfo Slot(float spawn, float ready, float match, Text label) => new GameManager.PlayerInfo()
            .Set("spawnTr", Make("Spawn", view, spawn, 0).transform)
            .Set("readyTr", Make("Ready", view, ready, 0).transform)
            .Set("matchTr", Make("Match", view, match, 0).transform)
            .Set("winCountLabel", label);
        var title = Make("Title", null, 0, 0).AddComponent<CanvasGroup>();
        new GameObject("GameManager").AddComponent<GameManager>()
            .Set("_wallCollider", gate)
            .Set("playerPrefab", player)
            .Set("enemyPrefab", player)
            .Set("_lobbySwordPrefab", sword)
            .Set("_roomPrefab", room)
            .Set("playerInfoList", new List<GameManager.PlayerInfo> { Slot(-8, -4, -1, Label("Streak0")), Slot(8.5f, 4, 1, Label("Streak1")) })
            .Set("swordPosition", Make("SwordPosition", view, 2.5f, 2.5f).transform)
            .Set("titleUI", title)
            .Set("view", view)
            .Set("noticeLabel", Label("Notice"));
        return new GameObject("Opponent").AddComponent<Opponent>();
    }
}
