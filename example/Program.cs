// The host's part: starts the stand-in game, loads the plugin as BepInEx does, spawns the player, then reads the
// player's actions one a line, running frames between them, and prints what the player sees.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using BepInEx.Bootstrap;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Example
{
    public sealed class Session : IDisposable
    {
        /// <summary>
        /// Seconds per frame, so "wait 6" covers about 60 frames.
        /// </summary>
        private const float Frame = 0.1f;
        /// <summary>
        /// Static so that a second Session in one process does not load the plugin assembly again.
        /// </summary>
        private static bool _pluginLoaded;
        private readonly Game _game;
        private readonly List<ZDOID> _portals = new List<ZDOID>();

        public Session(bool server = true, long world = 12345, int port = 0, int peer = 0)
        {
            // The plugin is loaded before the Game is constructed, so it is in place when the game
            // starts.
            if (!_pluginLoaded) Chainloader.LoadPlugins(Assembly.Load("PortalSelector"));
            _pluginLoaded = true;
            _game = new Game(server, world, port, peer);
            Engine.RunFrame(Frame);
        }

        public static void Main(string[] args)
        {
            // Gives the integer after the named flag, or the fallback when the flag is absent:
            // "--port 47101" gives 47101.
            int Option(string name, int fallback) => Array.IndexOf(args, name) is int at && at >= 0 ? int.Parse(args[at + 1]) : fallback;
            Session session = new Session(!args.Contains("--client"), Option("--world", 12345), Option("--port", 0), Option("--peer", 0));
            BlockingCollection<string> lines = new BlockingCollection<string>();
            // Console.ReadLine blocks, so a background thread feeds the collection. CompleteAdding
            // at end of input makes IsCompleted true once every line is taken, which ends the loop
            // below.
            new Thread(() =>
            {
                for (string line; (line = Console.ReadLine()) != null;) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();
            // Between actions the game keeps running, a frame each tenth of a second.
            while (!lines.IsCompleted)
            {
                if (lines.TryTake(out string line, 100)) Console.Write("> " + line + "\n" + session.Do(line));
                else Engine.RunFrame(Frame);
            }
        }

        public string Do(string line)
        {
            // Keeps at most four words, the last holding the rest of the line, so "old 40 0 Dock
            // Two" has the tag "Dock Two". An empty line gives null below and falls to the default
            // case.
            string[] words = line.Trim().Split(new[] { ' ' }, 4, StringSplitOptions.RemoveEmptyEntries);
            StringBuilder output = new StringBuilder();
            Player player = Player.m_localPlayer;
            switch (words.FirstOrDefault())
            {
                case "build":
                    // Actions number portals from 1 in build order, so entry i of _portals is
                    // portal i + 1.
                    _portals.Add(_game.BuildPortal(Position(words)).m_uid);
                    output.Append("portal " + _portals.Count + " built\n");
                    break;
                case "old":
                    _portals.Add(_game.AddSavedPortal(Position(words), words[3]).m_uid);
                    output.Append("portal " + _portals.Count + " saved in the world with tag " + words[3] + "; it is there from the next load\n");
                    break;
                case "name":
                    // Null from Walk and false from Interact both stop here. The name comes from a
                    // split into three, so "name 2 Old Harbor" gives "Old Harbor".
                    if (Walk(words, output)?.Interact(player, false, false) != true) break;
                    TextInput.instance.m_inputField.text = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries)[2];
                    Click("OK", output);
                    break;
                case "choose":
                    Walk(words, output)?.Interact(player, false, true);
                    break;
                case "click":
                    // Substring(5) drops "click", so labels with spaces such as "Select a portal"
                    // match as a whole.
                    Click(line.Trim().Substring(5).Trim(), output);
                    break;
                case "enter":
                    Walk(words, output)?.Teleport(player);
                    break;
                case "destroy":
                    if (!_game.DestroyPortal(Portal(words))) output.Append("portal " + words[1] + " isn't here\n");
                    break;
                case "wait":
                    // Runs about ten frames for each second requested; float rounding can add one
                    // more.
                    for (float left = float.Parse(words[1], CultureInfo.InvariantCulture); left > 0f; left -= Frame) Engine.RunFrame(Frame);
                    break;
                case "scroll":
                    // The wheel value is set for one frame only and then cleared.
                    ZInput.SetMouseScrollWheel(0.1f);
                    Engine.RunFrame(Frame);
                    ZInput.SetMouseScrollWheel(0f);
                    output.Append("camera distance " + GameCamera.instance.m_distance.ToString("F1", CultureInfo.InvariantCulture) + "\n");
                    break;
                case "relog":
                    _game.Relog();
                    break;
                default:
                    output.Append("unknown action: " + line + "\n");
                    break;
            }
            // A frame after every action lets its effects, such as a queued destroy, show in the
            // screen text.
            Engine.RunFrame(Frame);
            return output.Append(Screen()).ToString();
        }

        public void Dispose() { _game.Quit(); }

        // The messages shown since the last look, the open dialog and where the player stands.
        public string Screen()
        {
            StringBuilder screen = new StringBuilder();
            // The list is cleared after reading, so each message is reported once.
            foreach (string message in MessageHud.instance.m_shown) screen.Append("message: " + message + "\n");
            MessageHud.instance.m_shown.Clear();
            if (TextInput.instance.m_panel.activeInHierarchy)
            {
                screen.Append("dialog: " + TextInput.instance.m_topic.text + "\n");
                Describe(TextInput.instance.m_panel.transform, screen);
            }
            return screen.Append("player at " + Player.m_localPlayer.transform.position + "\n").ToString();
        }

        /// <summary>
        /// Walks depth first in child order, skipping inactive objects and the topic already
        /// printed. A button prints its first active label in brackets and is not descended into.
        /// Other objects print their text or input, then their children, giving lines like "
        /// [OK]", "  Swamp", "  [Marsh]".
        /// </summary>
        private static void Describe(Transform parent, StringBuilder screen)
        {
            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                if (!child.gameObject.activeInHierarchy || child == TextInput.instance.m_topic.transform) continue;
                if (child.GetComponent<Button>() != null)
                {
                    string label = child.GetComponentInChildren<TMP_Text>(false)?.text;
                    if (label != null) screen.Append("  [" + label + "]\n");
                    continue;
                }
                if (child.GetComponent<TMP_Text>() is TMP_Text text) screen.Append("  " + text.text + "\n");
                if (child.GetComponent<GuiInputField>() is GuiInputField input) screen.Append("  input: " + input.text + "\n");
                Describe(child, screen);
            }
        }

        private static void Click(string label, StringBuilder output)
        {
            // Picks the first active button in the open dialog whose label matches exactly; there
            // is none while the dialog is closed.
            Button button = TextInput.instance.m_panel.activeInHierarchy
                ? TextInput.instance.m_panel.GetComponentsInChildren<Button>(false).FirstOrDefault(candidate => candidate.GetComponentInChildren<TMP_Text>(false)?.text == label)
                : null;
            if (button == null) output.Append("no button " + label + "\n");
            else button.OnPointerClick(new PointerEventData());
        }

        // The player walks up to the portal; the game has its object only while the portal is loaded here.
        private TeleportWorld Walk(string[] words, StringBuilder output)
        {
            TeleportWorld portal = _game.GetPortal(Portal(words));
            if (portal == null) output.Append("portal " + words[1] + " isn't here\n");
            else Player.m_localPlayer.transform.position = portal.transform.position;
            return portal;
        }

        /// <summary>
        /// Maps a 1-based number to the stored ZDOID. Out of range gives ZDOID.None, as 3 does when
        /// two portals exist.
        /// </summary>
        private ZDOID Portal(string[] words) => int.Parse(words[1]) is int number && number >= 1 && number <= _portals.Count ? _portals[number - 1] : ZDOID.None;

        /// <summary>
        /// Height is always 0, and invariant culture makes "10.5" parse the same in any locale.
        /// </summary>
        private static Vector3 Position(string[] words) => new Vector3(float.Parse(words[1], CultureInfo.InvariantCulture), 0f, float.Parse(words[2], CultureInfo.InvariantCulture));
    }
}
