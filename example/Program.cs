// The host's part: loads the plug-in the way BepInEx does, starts the stand-in game as a server
// with a local player, then runs the actions read from standard input (see README.md).
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

internal static class Program
{
    private static int Main()
    {
        LoadPlugins(typeof(Jalnolor.JalnolorPlugin).Assembly);
        GameHost.Start();

        string line;
        while ((line = System.Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            if (!line.StartsWith(":"))
            {
                global::Console.instance.TryRunCommand(line);
                PlayerLoop.Frame();
                continue;
            }
            var words = line.Substring(1).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (words[0])
            {
                case "frames":
                    for (int i = int.Parse(words[1]); i > 0; i--) PlayerLoop.Frame();
                    break;
                case "seconds":
                    PlayerLoop.Seconds(float.Parse(words[1], CultureInfo.InvariantCulture));
                    break;
                case "screen":
                    foreach (var text in GameHost.Screen()) System.Console.WriteLine("| " + text);
                    break;
                case "key":
                    var keys = words.Skip(1).Select(w => w switch
                    {
                        "shift" => KeyCode.LeftShift,
                        "ctrl" => KeyCode.LeftControl,
                        "alt" => KeyCode.LeftAlt,
                        _ => (KeyCode)Enum.Parse(typeof(KeyCode), w, true),
                    }).ToArray();
                    Input.Press(keys);
                    PlayerLoop.Frame();
                    break;
                case "type":
                    if (!GameHost.Type(line.Substring(line.IndexOf(' ') + 1))) System.Console.WriteLine("No field has the keyboard.");
                    PlayerLoop.Frame();
                    break;
                case "click":
                    if (!GameHost.Click(line.Substring(line.IndexOf(' ') + 1))) System.Console.WriteLine("No such button.");
                    PlayerLoop.Frame();
                    break;
                case "quit":
                    GameHost.Quit();
                    return 0;
                default:
                    System.Console.WriteLine("Unknown action: " + line);
                    break;
            }
        }
        GameHost.Quit();
        return 0;
    }

    // As BepInEx does: every [BepInPlugin] class goes on its own GameObject, which wakes it.
    private static void LoadPlugins(Assembly assembly)
    {
        foreach (var type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t)
            && t.GetCustomAttribute<BepInPlugin>() != null))
        {
            var host = new GameObject(type.Name);
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.AddComponent(type);
        }
    }
}
