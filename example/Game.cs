/*
 * Runs a scripted play session against the world and the SmarterHoe plug-in. Start points the
 * BepInEx config path at the given folder and adds each plug-in as a component of one manager
 * object, registering it with Chainloader. Other named mods go first and SmarterHoe last; then the
 * World is built and the camera aimed. Run feeds the non-blank, non-'#' lines of a script to
 * Execute, which splits each line into words and dispatches on the lower-cased first word. Most
 * commands change input or state and then step a fixed number of 1/30 s frames; the rest print
 * game state to the console. Start must come first, because Player is read from World.Player,
 * which only Build sets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// Plays BepInEx's and the game's part: loads the plug-in as the chainloader does, builds the
    /// world and runs the player's commands through the frame step.
    /// </summary>
    public class Game
    {
        /// <summary>
        /// Each Frame.Step is given this fixed time, so "frames 30" advances one second of game
        /// time.
        /// </summary>
        private const float FrameTime = 1f / 30f;
        /// <summary>
        /// Parsing and formatting use the invariant culture, so "1.5" reads and prints the same on
        /// any machine locale.
        /// </summary>
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        /// <summary>
        /// Empty until Start calls Build; Player and Chest stay null before that.
        /// </summary>
        public readonly World World = new World();
        public BaseUnityPlugin Plugin;
        /// <summary>
        /// Every plug-in is a component of this one object; it is created in Start, so Load before
        /// Start would dereference null.
        /// </summary>
        private GameObject _manager;

        public Player Player => World.Player;

        /// <summary>
        /// Plug-ins load before the world exists, so their patches on ObjectDB.Awake see it wake.
        /// Other mods named here load first, as soft dependencies do.
        /// </summary>
        public void Start(string configPath, IEnumerable<string> otherMods = null)
        {
            // Set before any plug-in component is added, because a BepInEx plug-in creates its
            // config file from Paths.ConfigPath when it is constructed.
            Paths.ConfigPath = configPath;
            Directory.CreateDirectory(configPath);
            _manager = new GameObject("BepInEx_Manager");
            // A null list means no other mods. OtherMods.Find throws ArgumentException for an
            // unknown name, which Start does not catch.
            foreach (string mod in otherMods ?? Enumerable.Empty<string>())
            {
                Load(OtherMods.Find(mod));
            }
            // Loaded after the other mods, so those are already in Chainloader.PluginInfos when
            // SmarterHoe comes up.
            Plugin = Load(typeof(SmarterHoe.Plugin));
            World.Build();
            // The first view looks from above the player down onto the ground point 4 m ahead
            // along z.
            Aim(0f, 4f);
        }

        private BaseUnityPlugin Load(Type pluginType)
        {
            // Registration puts the plug-in into Chainloader.PluginInfos, where lookups such as
            // NearbyChestsCompat.ChestsMod search for loaded mods.
            var plugin = (BaseUnityPlugin)_manager.AddComponent(pluginType);
            Chainloader.Register(plugin);
            return plugin;
        }

        /// <summary>Ends the session: every object goes, and the plug-in unpatches in OnDestroy.</summary>
        public void Stop()
        {
            // Includes inactive objects (the true argument), so the inactive _Prefabs root goes
            // too. Only roots are destroyed, since destroying a root takes its children with it;
            // the t check skips objects already destroyed.
            foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>(true).Where(t => t && t.parent == null))
            {
                UnityEngine.Object.Destroy(t.gameObject);
            }
            // Clearing the registry keeps this session's mods from showing up as loaded in a later
            // Start.
            Chainloader.PluginInfos.Clear();
        }

        public void Frames(int count)
        {
            // A count of zero or less steps nothing.
            for (int i = 0; i < count; i++)
            {
                Frame.Step(FrameTime);
            }
        }

        /// <summary>The camera stands over the player, as high as it is zoomed out, and looks down onto the ground point.</summary>
        public void Aim(float x, float z)
        {
            // GetHeight reports whether any chunk lies under the point; the height it writes out
            // is only used when it does.
            bool hasGround = Heightmap.GetHeight(new Vector3(x, 0f, z), out float ground);
            Vector3 target = new Vector3(x, ground, z);
            // The eye is m_distance above the player, so zooming out raises the camera. For
            // example, player at (0, 30, 0), distance 4, Aim(0, 4): the eye is at (0, 34, 0),
            // looking at (0, 30, 4), down at 45°.
            Vector3 eye = Player.transform.position + Vector3.up * GameCamera.instance.m_distance;
            if (!hasGround)
            {
                // No ground there: the camera looks level that way, at the sky.
                target.y = eye.y;
            }
            World.Camera.transform.position = eye;
            World.Camera.transform.rotation = Quaternion.LookRotation((target - eye).normalized, Vector3.up);
        }

        public void Run(TextReader input)
        {
            string line;
            // ReadLine returns null at end of input, which ends the loop.
            while ((line = input.ReadLine()) != null)
            {
                // Blank lines and lines whose first non-space character is '#' are skipped without
                // being echoed.
                if (line.Trim().Length > 0 && !line.TrimStart().StartsWith("#"))
                {
                    System.Console.WriteLine("> " + line.Trim());
                    Execute(line);
                }
            }
        }

        public void Execute(string line)
        {
            // For example, set "My Section" Range 8 gives the words set, My Section, Range and 8.
            List<string> words = Split(line);
            try
            {
                // Only the command name is lower-cased; arguments keep their case. An empty word
                // list makes words[0] throw ArgumentOutOfRangeException, which is caught below
                // like a missing argument.
                Command(words[0].ToLowerInvariant(), words.Skip(1).ToList());
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is KeyNotFoundException || ex is IndexOutOfRangeException || ex is ArgumentOutOfRangeException)
            {
                // Bad numbers, unknown key names, missing arguments and unknown keys print one
                // error line and the script goes on. Any other exception propagates out of Run.
                System.Console.WriteLine($"error: {ex.Message}");
            }
        }

        private void Command(string name, List<string> args)
        {
            switch (name)
            {
                // Multi-word names are rejoined with single spaces, so equip carrot seeds looks up
                // "carrot seeds".
                case "equip": Equip(string.Join(" ", args)); break;
                case "select": Select(string.Join(" ", args)); break;
                case "menu": Menu(); break;
                // One frame lets the plug-in see the new view before the next command.
                case "aim": Aim(Number(args[0]), Number(args[1])); Frames(1); break;
                case "press":
                    // Keys joined by '+' are all pressed before stepping; for example, press
                    // leftcontrol+z presses KeyCode.LeftControl and KeyCode.Z together.
                    foreach (KeyCode key in args[0].Split('+').Select(Key))
                    {
                        Input.Press(key);
                    }
                    Frames(2);
                    break;
                // hold and release change a state that lasts across frames; each steps one frame
                // so the change is seen.
                case "hold": Input.Hold(Key(args[0])); Frames(1); break;
                case "release": Input.Release(Key(args[0])); Frames(1); break;
                case "click": Input.Press(KeyCode.Mouse0); Frames(2); break;
                case "mousedown": Input.Hold(KeyCode.Mouse0); Frames(1); break;
                case "mouseup": Input.Release(KeyCode.Mouse0); Frames(1); break;
                case "scroll": Input.SetScroll(Number(args[0])); Frames(1); break;
                case "frames": Frames(int.Parse(args[0], Invariant)); break;
                case "height":
                    // The bool from GetHeight is ignored, so a point with no ground prints
                    // whatever height was written out.
                    Heightmap.GetHeight(new Vector3(Number(args[0]), 0f, Number(args[1])), out float h);
                    System.Console.WriteLine($"height ({args[0]}, {args[1]}) = {h.ToString("F2", Invariant)}");
                    break;
                case "paint": System.Console.WriteLine($"paint ({args[0]}, {args[1]}) = {Paint(Number(args[0]), Number(args[1]))}"); break;
                case "inv":
                    System.Console.WriteLine("player: " + Items(Player.GetInventory()));
                    System.Console.WriteLine("chest: " + Items(World.Chest.GetInventory()));
                    break;
                case "player": PrintPlayer(); break;
                case "hover": PrintHover(); break;
                case "gui":
                    foreach (string drawn in GUI.Drawn)
                    {
                        System.Console.WriteLine(drawn);
                    }
                    break;
                case "lines": PrintLines(); break;
                // The section and key are the first two words (quote a section that has spaces);
                // the value is every remaining word joined by single spaces.
                case "set": Plugin.Config.SetFromString(args[0], args[1], string.Join(" ", args.Skip(2))); Frames(1); break;
                // An unknown name prints an error and steps no frame.
                default: System.Console.WriteLine($"error: unknown command '{name}'"); break;
            }
        }

        private void Equip(string itemName)
        {
            // "none" unequips whatever the right hand holds.
            if (itemName.Equals("none", StringComparison.OrdinalIgnoreCase))
            {
                Player.UnequipItem(Player.GetRightItem());
            }
            else
            {
                ItemDrop prefab = World.FindItem(itemName);
                // The item is resolved to a prefab by prefab name or display name, then matched in
                // the inventory by token name. When no prefab matches, the lambda is false for
                // every item, so the error below covers both cases.
                ItemDrop.ItemData item = Player.GetInventory().GetAllItems().FirstOrDefault(i => prefab != null && i.m_shared.m_name == prefab.m_itemData.m_shared.m_name);
                if (item == null)
                {
                    System.Console.WriteLine($"error: no item '{itemName}'");
                    return;
                }
                Player.EquipItem(item);
            }
            Frames(1);
            System.Console.WriteLine("equipped: " + (Player.GetRightItem() != null ? Localize(Player.GetRightItem().m_shared.m_name) : "nothing"));
        }

        private void Select(string pieceName)
        {
            PieceTable table = Player.m_buildPieces;
            // Only pieces already in m_availablePieces can be chosen, matched case-insensitively
            // by display name or object name. The p check skips destroyed entries.
            Piece piece = table == null ? null : table.m_availablePieces.FirstOrDefault(p => p
                && (string.Equals(Localize(p.m_name), pieceName, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(p.name, pieceName, StringComparison.OrdinalIgnoreCase)));
            if (piece == null)
            {
                System.Console.WriteLine($"error: no piece '{pieceName}' in the build menu");
                return;
            }
            // The selection is written directly, and one frame lets the plug-in react to it.
            table.m_selectedPiece = piece;
            Frames(1);
            System.Console.WriteLine("selected: " + Localize(piece.m_name));
        }

        private void Menu()
        {
            if (Player.m_buildPieces == null)
            {
                System.Console.WriteLine("error: no build tool in hand");
                return;
            }
            // Opening the menu and stepping a frame lets the Hud fill m_shownPieces. The closing
            // toggle always runs, so a menu that was already open ends up closed as well.
            if (!Hud.IsPieceSelectionVisible())
            {
                Hud.instance.TogglePieceSelection();
            }
            Frames(1);
            System.Console.WriteLine("menu: " + string.Join(", ", Hud.instance.m_buildUi.m_shownPieces.Where(p => p).Select(p => Localize(p.m_name))));
            PrintPieceInfo();
            Hud.instance.TogglePieceSelection();
            Frames(1);
        }

        // The menu's info panel for the selected piece: name, icon, description and the amounts its slots show.
        private void PrintPieceInfo()
        {
            Piece piece = Player.m_buildPieces.GetSelectedPiece();
            if (piece == null)
            {
                return;
            }
            string icon = piece.m_icon != null ? piece.m_icon.texture.name : "none";
            System.Console.WriteLine($"piece: {Localize(piece.m_name)} (icon {icon}): {Hud.instance.m_pieceDescription.text}");
            // Zip pairs each requirement with a HUD slot by position and stops at the shorter
            // list. Hidden slots are dropped, and each amount is read from the slot's res_amount
            // text, so the print shows what the HUD shows.
            var cost = piece.m_resources.Zip(Hud.instance.m_requirementItems, (r, slot) => (r, slot))
                .Where(c => c.slot.activeSelf)
                .Select(c => $"{Localize(c.r.m_resItem.m_itemData.m_shared.m_name)} x{c.slot.transform.Find("res_amount").GetComponent<TMPro.TMP_Text>().text}");
            System.Console.WriteLine("cost: " + string.Join(", ", cost));
        }

        private string Paint(float x, float z)
        {
            var point = new Vector3(x, 0f, z);
            Heightmap hm = Heightmap.FindHeightmap(point);
            if (hm == null)
            {
                return "no ground";
            }
            // World x and z become a vertex of the chunk's (m_width + 1)² grid, counted from its
            // middle. For example, with m_scale 1, a chunk at x 16 and x = 20 gives round(4) + 8 =
            // 12. Clamping keeps points past the edge on the border vertex.
            int vx = Mathf.Clamp(Mathf.RoundToInt((x - hm.transform.position.x) / hm.m_scale) + hm.m_width / 2, 0, hm.m_width);
            int vz = Mathf.Clamp(Mathf.RoundToInt((z - hm.transform.position.z) / hm.m_scale) + hm.m_width / 2, 0, hm.m_width);
            int index = vz * (hm.m_width + 1) + vx;
            TerrainComp comp = TerrainComp.FindTerrainCompiler(hm.transform.position);
            // A terrain compiler's paint mask, when there is one, takes precedence over the
            // chunk's base mask.
            Color c = comp != null && comp.m_paintMask != null ? comp.m_paintMask[index] : hm.m_buildData.m_baseMask[index];
            // The channels are tested in order r, g, b, so a vertex with both r and g above 0.5
            // reads as dirt. Alpha counts as lava only in the AshLands.
            string kind = c.r > 0.5f ? "dirt" : c.g > 0.5f ? "cultivated" : c.b > 0.5f ? "paved"
                : hm.m_biome == Heightmap.Biome.AshLands && c.a > 0.5f ? "lava" : "grass";
            return $"{kind} (r {c.r:F2} g {c.g:F2} b {c.b:F2} a {c.a:F2})";
        }

        private static string Items(Inventory inventory)
        {
            // Stacks are summed per display name, so stacks of 20 and 10 stone print as Stone x30.
            var counts = inventory.GetAllItems().GroupBy(i => Localize(i.m_shared.m_name)).Select(g => $"{g.Key} x{g.Sum(i => i.m_stack)}");
            return string.Join(", ", counts);
        }

        private void PrintPlayer()
        {
            ItemDrop.ItemData tool = Player.GetRightItem();
            string durability = tool != null ? $"{Localize(tool.m_shared.m_name)} durability {tool.m_durability.ToString("F1", Invariant)}" : "no tool";
            Vector3 p = Player.transform.position;
            System.Console.WriteLine($"stamina {Player.GetStamina().ToString("F1", Invariant)}, {durability}, position ({p.x:F1}, {p.y:F1}, {p.z:F1}), camera distance {GameCamera.instance.m_distance.ToString("F1", Invariant)}");
        }

        private void PrintHover()
        {
            GameObject target = Player.m_hovering;
            string text = null;
            if (target != null)
            {
                // Hover text is taken from a Pickable first, then a PickableItem, and falls back
                // to the object's name.
                text = target.GetComponentInParent<Pickable>()?.GetHoverText() ?? target.GetComponentInParent<PickableItem>()?.GetHoverText() ?? target.name;
            }
            System.Console.WriteLine("hover: " + (text != null ? Localize(text) : "nothing"));
        }

        private static void PrintLines()
        {
            foreach (LineRenderer line in UnityEngine.Object.FindObjectsOfType<LineRenderer>())
            {
                // Lines that are disabled, inside an inactive object or have no points are
                // skipped; only the start colour is printed.
                if (!line.enabled || !line.gameObject.activeInHierarchy || line.positionCount == 0)
                {
                    continue;
                }
                var points = Enumerable.Range(0, line.positionCount).Select(i => line.GetPosition(i))
                    .Select(v => $"({v.x.ToString("F1", Invariant)} {v.y.ToString("F1", Invariant)} {v.z.ToString("F1", Invariant)})");
                Color c = line.startColor;
                System.Console.WriteLine($"{line.gameObject.name}: {line.positionCount} points {string.Join(" ", points)} colour ({c.r.ToString("F2", Invariant)} {c.g.ToString("F2", Invariant)} {c.b.ToString("F2", Invariant)})");
            }
        }

        private static string Localize(string text) => Localization.instance.Localize(text);

        private static float Number(string text) => float.Parse(text, Invariant);

        private static KeyCode Key(string name)
        {
            // The name is trimmed and matched case-insensitively; an unknown name throws
            // ArgumentException, which Execute reports.
            return (KeyCode)Enum.Parse(typeof(KeyCode), name.Trim(), true);
        }

        // Words split on spaces; a quoted section name stays one word.
        private static List<string> Split(string line)
        {
            var words = new List<string>();
            // Splitting on '"' makes the odd-indexed parts the quoted ones; these are kept whole.
            // For example, a "b c" d gives a, b c, d. An unclosed quote keeps the rest of the line
            // as one word, and "" gives an empty word.
            string[] parts = line.Trim().Split('"');
            for (int i = 0; i < parts.Length; i++)
            {
                if (i % 2 == 1)
                {
                    words.Add(parts[i]);
                }
                else
                {
                    words.AddRange(parts[i].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));
                }
            }
            return words;
        }
    }
}
