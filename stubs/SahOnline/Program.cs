// Stand-in for Unity's player: it makes what the scene would hold, a main camera and the game's
// object, and runs the frames until Application.Quit. Nothing is drawn: the texts on screen are
// printed whenever they change.
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.UIElements;

var running = true;
Application.quitting += () => running = false;
new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
var game = new GameObject("Game").AddComponent<Game>();
var clock = Stopwatch.StartNew();
string shown = "";
for (double last = 0; running; Thread.Sleep(16))
{
    double now = clock.Elapsed.TotalSeconds;
    Time.Frame((float)(now - last));
    last = now;
    var screen = string.Join(" | ", game.GetComponent<UIDocument>().rootVisualElement.Query<TextElement>().ToList()
        .Where(e => e.text != "" && Shown(e)).Select(e => e.text.Replace("\n", " ")));
    if (screen != shown) Console.WriteLine(shown = screen);
}

static bool Shown(VisualElement e) => e == null || e.resolvedStyle.display == DisplayStyle.Flex && Shown(e.parent);
