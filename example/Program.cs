// The host's part, and no more: loads the plug-ins as BepInEx does, makes the scene's main camera,
// then runs a frame (or K) for each line of standard input and prints what the last frame drew.
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Bootstrap;
using EllaVan.CinematicPathToolkit;
using UnityEngine;

// CinematicPath first: the tuner names it as a soft dependency, so BepInEx loads it before.
Chainloader.Load(typeof(CinematicPath), typeof(TunerPlugin));
Camera.main = new Camera();
CultureInfo inv = CultureInfo.InvariantCulture;
string line;
while ((line = Console.ReadLine()) != null)
{
    var keys = new List<KeyCode>();
    Vector2 mouse = default;
    int frames = 1, click = 0, slider = 0;
    float value = 0f;
    foreach (string word in line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
    {
        try
        {
            if (word.StartsWith("mouse:")) { string[] d = word.Substring(6).Split(','); mouse = new Vector2(float.Parse(d[0], inv), float.Parse(d[1], inv)); }
            else if (word.StartsWith("click:")) click = int.Parse(word.Substring(6));
            else if (word.StartsWith("slide:")) { string[] s = word.Substring(6).Split('='); slider = int.Parse(s[0]); value = float.Parse(s[1], inv); }
            else if (word.StartsWith("*")) frames = int.Parse(word.Substring(1));
            else if (Enum.TryParse(word, out KeyCode key) && Enum.IsDefined(key)) keys.Add(key);
            else throw new FormatException();
        }
        catch (Exception) { Console.WriteLine("unknown word: " + word); }
    }
    // Keys go down on the line's first frame and are held through the rest; clicks and drags come once.
    for (int i = 0; i < frames; i++)
        Engine.Frame(i == 0 ? keys : new List<KeyCode>(), keys, mouse, i == 0 ? click : 0, i == 0 ? slider : 0, value);
    foreach (string row in GUILayout.Drawn) Console.WriteLine(row);
    Transform t = Camera.main.transform;
    Vector3 e = t.eulerAngles;
    Console.WriteLine(string.Format(inv, "camera ({0:0.00}, {1:0.00}, {2:0.00}) yaw {3:0.0} pitch {4:0.0}",
        t.position.x, t.position.y, t.position.z, e.y, e.x > 180f ? e.x - 360f : e.x));
}
