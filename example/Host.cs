/*
 * The host's part, on the stand-ins in stubs/: what the game and the engine would provide. It
 * builds a 1920x1080 screen with a HUD canvas holding an EnemyHud, a camera at the local player's
 * eyes and other players, loads the plug-in as BepInEx's chainloader does (a GameObject with the
 * Plugin component), runs frames as the engine does and lists what the HUD shows.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using SolvoTia;
using UnityEngine;
using UnityEngine.UI;

public static class Host
{
    public const float FrameSeconds = 1f / 60f;

    public static GameObject Canvas;
    public static EnemyHud Hud;
    public static Camera Camera;
    public static Player Local;
    public static ZNet Net;
    public static GameObject Loader;

    static readonly List<GameObject> created = new List<GameObject>();

    public static string ConfigPath => Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", Plugin.PluginGuid + ".cfg");

    /// <summary>The game's side: screen, HUD, server list, the local player at the origin and the camera at its eyes, looking along +z.</summary>
    public static void BuildScene()
    {
        Screen.width = 1920;
        Screen.height = 1080;
        Canvas = New("HUD", typeof(RectTransform), typeof(Canvas));
        Canvas.GetComponent<Canvas>().scaleFactor = 1f;
        GameObject root = new GameObject("HudRoot", typeof(RectTransform));
        RectTransform rect = root.GetComponent<RectTransform>();
        rect.SetParent(Canvas.transform, false);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        Hud = New("EnemyHud", typeof(EnemyHud)).GetComponent<EnemyHud>();
        Hud.m_hudRoot = root;
        Net = New("ZNet", typeof(ZNet)).GetComponent<ZNet>();
        New("Chat", typeof(Chat));
        Local = AddPlayer("Ich", 1, Vector3.zero);
        Player.m_localPlayer = Local;
        Camera = New("Main Camera", typeof(Camera)).GetComponent<Camera>();
        Camera.transform.position = new Vector3(0f, 1.7f, 0f);
    }

    public static Player AddPlayer(string name, uint id, Vector3 position)
    {
        Player player = New(name, typeof(Player)).GetComponent<Player>();
        player.m_playerName = name;
        player.m_zdoid = new ZDOID(1000L, id);
        player.transform.position = position;
        return player;
    }

    /// <summary>A body of skinned mesh renderers: legs, torso and head, 1.8 m tall.</summary>
    public static void AddBody(Player player)
    {
        AddPart(player, "Beine", new Vector3(0f, 0.45f, 0f), new Vector3(0.4f, 0.9f, 0.25f));
        AddPart(player, "Rumpf", new Vector3(0f, 1.2f, 0f), new Vector3(0.5f, 0.6f, 0.3f));
        AddPart(player, "Kopf", new Vector3(0f, 1.65f, 0f), new Vector3(0.22f, 0.3f, 0.22f));
    }

    static void AddPart(Player player, string name, Vector3 center, Vector3 size)
    {
        GameObject part = new GameObject(name, typeof(SkinnedMeshRenderer));
        part.transform.SetParent(player.transform, false);
        part.transform.localPosition = center;
        Vector3 e = size * 0.5f;
        var vertices = new List<Vector3>();
        for (int corner = 0; corner < 8; corner++)
            vertices.Add(new Vector3((corner & 1) == 0 ? -e.x : e.x, (corner & 2) == 0 ? -e.y : e.y, (corner & 4) == 0 ? -e.z : e.z));
        Mesh mesh = new Mesh { name = name };
        mesh.SetVertices(vertices);
        mesh.RecalculateBounds();
        SkinnedMeshRenderer renderer = part.GetComponent<SkinnedMeshRenderer>();
        renderer.sharedMesh = mesh;
        renderer.sharedMaterials = new[] { new Material(Shader.Find("Sprites/Default")) { name = "Haut" } };
    }

    /// <summary>A box that blocks sight, on the Default layer.</summary>
    public static void AddWall(Vector3 center, Vector3 size)
    {
        BoxCollider box = New("Mauer", typeof(BoxCollider)).GetComponent<BoxCollider>();
        box.transform.position = center;
        box.size = size;
    }

    /// <summary>As BepInEx's chainloader does: a GameObject with the Plugin component, whose Awake runs at once.</summary>
    public static void LoadPlugin() => Loader = New("BepInEx_Manager", typeof(Plugin));

    /// <summary>One engine frame: time moves on, the keys go down, then Update, the HUD's LateUpdate and the pre-render callback.</summary>
    public static void RunFrame(params KeyCode[] pressed)
    {
        Time.frameCount++;
        Time.time += FrameSeconds;
        Time.unscaledTime += FrameSeconds;
        Time.unscaledDeltaTime = FrameSeconds;
        Input.Held.Clear();
        Input.Pressed.Clear();
        foreach (KeyCode key in pressed)
        {
            Input.Held.Add(key);
            Input.Pressed.Add(key);
        }
        Loader.SendMessage("Update");
        Hud.gameObject.SendMessage("LateUpdate");
        Camera.onPreRender?.Invoke(Camera);
    }

    /// <summary>Every active image and text under the canvas.</summary>
    public static List<Graphic> Shown()
    {
        var all = new List<Graphic>();
        Canvas.GetComponentsInChildren(false, all);
        all.RemoveAll(g => !g.enabled);
        return all;
    }

    /// <summary>Name, screen position, size in pixels, rotation, colour and text of a graphic.</summary>
    public static string Describe(Graphic graphic)
    {
        RectTransform rect = graphic.GetComponent<RectTransform>();
        Vector3 up = rect.rotation * Vector3.up;
        float angle = Mathf.Atan2(-up.x, up.y) * Mathf.Rad2Deg;
        string line = string.Format(CultureInfo.InvariantCulture, "{0,-20} at {1,7:F1},{2,7:F1}  size {3,6:F1} x {4,6:F1}  turned {5,6:F1}°  {6}",
            graphic.gameObject.name, rect.position.x, rect.position.y, rect.rect.width * rect.lossyScale.x,
            rect.rect.height * rect.lossyScale.y, angle, graphic.color);
        return graphic is Text text ? line + "  \"" + text.text.Replace("\n", " / ") + "\"" : line;
    }

    /// <summary>Destroys the plug-in and the scene and clears the engine's and the game's statics.</summary>
    public static void Reset()
    {
        foreach (GameObject o in created) Object.Destroy(o);
        created.Clear();
        Player.m_localPlayer = null;
        Input.Held.Clear();
        Input.Pressed.Clear();
        Time.frameCount = 0;
        Time.time = Time.unscaledTime = 0f;
        Application.isBatchMode = false;
        Console.m_visible = TextInput.m_visible = Minimap.m_open = InventoryGui.m_visible = StoreGui.m_visible = Menu.m_visible = false;
        Graphics.LastExecuted.Clear();
    }

    static GameObject New(string name, params System.Type[] components)
    {
        GameObject o = new GameObject(name, components);
        created.Add(o);
        return o;
    }
}
