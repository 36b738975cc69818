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
    /// <summary>
    /// The plug-ins from both assemblies are given their objects before GameHost.Start runs, and
    /// Content.Add is handed to Start as its content step; the player it returns is the one every
    /// action below works on.
    /// </summary>
    private static int Main()
    {
        LoadPlugins(typeof(Jalnolor.JalnolorPlugin).Assembly);
        LoadPlugins(typeof(PlanBuild.PlanBuildPlugin).Assembly);
        var player = GameHost.Start("Player", Content.Add);

        string line;
        // A null line means standard input has ended, which leaves the loop and quits the host
        // further down.
        while ((line = System.Console.ReadLine()) != null)
        {
            line = line.Trim();
            // Blank lines and lines starting with # are skipped and run no frame.
            if (line.Length == 0 || line.StartsWith("#")) continue;
            // A line without a leading colon is a game console command, and one frame is run after
            // it.
            if (!line.StartsWith(":"))
            {
                global::Console.instance.TryRunCommand(line);
                PlayerLoop.Frame();
                continue;
            }
            // Empty entries are dropped, so several spaces between words count as one.
            var words = line.Substring(1).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (words[0])
            {
                case "frames":
                    // For example, ":frames 3" runs three frames, and zero or a negative count
                    // runs none.
                    for (int i = int.Parse(words[1]); i > 0; i--) PlayerLoop.Frame();
                    break;
                case "seconds":
                    // Invariant culture, so "1.5" reads the same whatever the machine's locale.
                    PlayerLoop.Seconds(float.Parse(words[1], CultureInfo.InvariantCulture));
                    break;
                case "screen":
                    foreach (var text in GameHost.Screen()) System.Console.WriteLine("| " + text);
                    break;
                case "key":
                    // The names shift, ctrl and alt stand for the left-hand keys; any other word
                    // is parsed as a KeyCode name, ignoring case, so "e" gives KeyCode.E, and all
                    // the keys are pressed together in a single Input.Press call.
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
                    // The text is everything after the first space, with its inner spaces kept, so
                    // ":type hello world" types "hello world".
                    if (!GameHost.Type(line.Substring(line.IndexOf(' ') + 1))) System.Console.WriteLine("No field has the keyboard.");
                    PlayerLoop.Frame();
                    break;
                case "click":
                    if (!GameHost.Click(line.Substring(line.IndexOf(' ') + 1))) System.Console.WriteLine("No such button.");
                    PlayerLoop.Frame();
                    break;
                case "place":
                    // The two numbers are the x and z of the spot.
                    System.Console.WriteLine(GameHost.Place(player, words[1], F(words[2]), F(words[3])) ? "Placed " + words[1] + "." : "Not placed.");
                    PlayerLoop.Frame();
                    break;
                case "give":
                    // Giving an item runs no frame.
                    if (!GameHost.Give(player, words[1], int.Parse(words[2]))) System.Console.WriteLine("No such item, or no room.");
                    break;
                case "goto":
                    GameHost.Goto(player, F(words[1]), F(words[2]));
                    break;
                case "look":
                    var seen = GameHost.Look(player, F(words[1]), F(words[2]));
                    System.Console.WriteLine("Looking at " + (seen != null ? Utils.GetPrefabName(seen) : "nothing") + ".");
                    // and what the HUD shows for it: the text of its hoverable.
                    var hoverable = seen != null ? seen.GetComponentInParent<Hoverable>() : null;
                    // The lazy pattern removes each rich-text tag on its own, so "<b>Door</b>"
                    // prints as "Door".
                    if (hoverable != null) System.Console.WriteLine(System.Text.RegularExpressions.Regex.Replace(hoverable.GetHoverText(), "<.*?>", string.Empty));
                    break;
                case "use":
                    if (!GameHost.Use(player)) System.Console.WriteLine("Nothing to use.");
                    PlayerLoop.Frame();
                    break;
                case "hit":
                    // The blow lands on whatever the player is hovering; the blunt damage is the
                    // first number, and a second word "player" makes the player its attacker.
                    var struck = player.GetHoverObject() != null ? player.GetHoverObject().GetComponent<Character>() : null;
                    if (struck == null) { System.Console.WriteLine("Nothing to hit."); break; }
                    var blow = new HitData();
                    blow.m_damage.m_blunt = F(words[1]);
                    if (words.Length > 2 && words[2] == "player") blow.SetAttacker(player);
                    struck.Damage(blow);
                    PlayerLoop.Frame();
                    break;
                case "remove":
                    if (!player.RemovePiece()) System.Console.WriteLine("Nothing to remove.");
                    PlayerLoop.Frame();
                    break;
                case "spawn":
                    // The count is the fourth number and defaults to one; the first failure prints
                    // its message once, and its break ends only the for loop.
                    for (int i = words.Length > 4 ? int.Parse(words[4]) : 1; i > 0; i--)
                        if (Content.Spawn(words[1], new Vector3(F(words[2]), 0f, F(words[3]))) == null) { System.Console.WriteLine("No such prefab."); break; }
                    break;
                case "objects":
                    foreach (var thing in GameHost.Describe(words.Length > 1 ? words[1] : null)) System.Console.WriteLine(thing);
                    break;
                case "zdo":
                    foreach (var value in GameHost.ZdoValues(F(words[1]), F(words[2]))) System.Console.WriteLine(value);
                    break;
                case "quit":
                    GameHost.Quit();
                    // Returning here skips the Quit call that runs when input ends.
                    return 0;
                default:
                    System.Console.WriteLine("Unknown action: " + line);
                    break;
            }
        }
        GameHost.Quit();
        return 0;
    }

    private static float F(string word) => float.Parse(word, CultureInfo.InvariantCulture);

    // As BepInEx does: every [BepInPlugin] class goes on its own GameObject, which wakes it.
    private static void LoadPlugins(Assembly assembly)
    {
        // Only types that derive from BaseUnityPlugin and also carry the BepInPlugin attribute are
        // loaded.
        foreach (var type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t)
            && t.GetCustomAttribute<BepInPlugin>() != null))
        {
            var host = new GameObject(type.Name);
            // Marked so that the plug-in's object survives any scene load.
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.AddComponent(type);
        }
    }
}
