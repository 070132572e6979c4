// Stand-in for Unity's player: it makes what the scene would hold, a main camera and the game's
// object, and runs the frames until Application.Quit. Nothing is drawn: the texts on screen are
// printed whenever they change. When its input is not a terminal, each line of it is the player's
// hand: "press CAPTION", "login NAME PASSWORD" or "click SQUARE" (e2).
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.UIElements;

var running = true;
Application.quitting += () => running = false;
new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
var game = new GameObject("Game").AddComponent<Game>();
var hand = new ConcurrentQueue<string[]>();
if (Console.IsInputRedirected)
    new Thread(() => { for (string line; (line = Console.ReadLine()) != null;) hand.Enqueue(line.Split(' ', 2)); }) { IsBackground = true }.Start();
var clock = Stopwatch.StartNew();
string shown = "";
for (double last = 0; running; Thread.Sleep(16))
{
    if (hand.TryDequeue(out var act) && act.Length == 2)
        try
        {
            if (act[0] == "press") game.Hud.Submit(act[1]);
            else if (act[0] == "login") game.Hud.FillLogin(act[1].Split(' ')[0], act[1].Split(' ', 2)[1]);
            else if (act[0] == "click") Input.Click(game.View.ScreenPoint(act[1][0] - 'a' + (act[1][1] - '1') * 8));
        }
        catch (Exception) { Console.WriteLine("? " + string.Join(" ", act)); }
    double now = clock.Elapsed.TotalSeconds;
    Time.Frame((float)(now - last));
    last = now;
    var screen = string.Join(" | ", game.GetComponent<UIDocument>().rootVisualElement.Query<TextElement>().ToList()
        .Where(e => e.text != "" && Shown(e)).Select(e => e.text.Replace("\n", " ")));
    if (screen != shown) Console.WriteLine(shown = screen);
}

static bool Shown(VisualElement e) => e == null || e.resolvedStyle.display == DisplayStyle.Flex && Shown(e.parent);
