using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

// What the scene would hold: a main camera and the game's object, with PlayerPrefs in a folder
// of its own. Unity's state is shared, so the tests that use it run one at a time.
sealed class Scene : IDisposable
{
    public readonly GameObject Camera = new GameObject("Main Camera") { tag = "MainCamera" };
    public readonly GameObject Root = new GameObject("Game");
    readonly List<GameObject> games = new List<GameObject>();

    public Scene()
    {
        Application.persistentDataPath = Directory.CreateTempSubdirectory().FullName;
        Camera.AddComponent<Camera>();
        Sfx.Init(Root);
        L.Set(0);
    }

    public static void Frames(int count, float seconds = 0.05f)
    {
        for (int i = 0; i < count; i++) Time.Frame(seconds);
    }

    // Runs frames, giving the network time, until the condition holds.
    public static void Until(Func<bool> done)
    {
        for (var wait = System.Diagnostics.Stopwatch.StartNew(); !done(); System.Threading.Thread.Sleep(2))
        {
            Xunit.Assert.True(wait.ElapsedMilliseconds < 10000, "timed out");
            Time.Frame(0.05f);
        }
    }

    // The game as Unity would start it from the scene, pointed at the test's server.
    public Game Game(int port)
    {
        var host = new GameObject("Game");
        games.Add(host);
        var game = host.AddComponent<Game>();
        game.Port = port;
        Frames(1);
        return game;
    }

    public static VisualElement Ui(Game game) => game.GetComponent<UIDocument>().rootVisualElement;

    public static Button Button(VisualElement root, string text) => root.Query<Button>().Where(b => b.text == text).Last();

    public static bool Shows(VisualElement root, string text) =>
        root.Query<TextElement>().ToList().Any(e => e.text == text && Visible(e));

    static bool Visible(VisualElement e) => e == null || e.resolvedStyle.display == DisplayStyle.Flex && Visible(e.parent);

    public void Dispose()
    {
        UnityEngine.Object.Destroy(Root);
        games.ForEach(UnityEngine.Object.Destroy);
        UnityEngine.Object.Destroy(Camera);
        L.Set(0);
    }
}
