/*
 * Builds a small flat world in a fixed order. First the translations and an inactive root that
 * holds every template object, then the manager components, a 5×5 grid of terrain chunks, items,
 * three piece tables with their pieces and the tools. After those come ObjectDB, the camera, the
 * player with a starting inventory, and the placed objects. Item records each template in _items,
 * which feeds both ObjectDB and FindItem, and Table records each table in Tables. The order
 * matters in two places: ObjectDB is woken only after every item exists, and Built reads
 * Player.m_playerID, so nothing can be marked as built before the player is created.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// The game's data for a small world, as the game itself would have it: terrain chunks, items,
    /// the tools' piece tables, a player, a chest, stations, crops, a tree, a rock and a ward.
    /// Everything is built from the stand-ins; nothing here belongs to the plug-in.
    /// </summary>
    public class World
    {
        /// <summary>
        /// Every chunk vertex and every placed object sits at this height.
        /// </summary>
        public const float Ground = 30f;
        /// <summary>
        /// A chunk has ChunkSize + 1 = 17 vertices per side, and chunks are placed 16 apart.
        /// </summary>
        public const int ChunkSize = 16;

        /// <summary>
        /// Keyed by prefab name; a second item with the same prefab name would replace the first.
        /// </summary>
        private readonly Dictionary<string, ItemDrop> _items = new Dictionary<string, ItemDrop>();
        /// <summary>
        /// This root is inactive, so the templates under it are not live in the scene.
        /// </summary>
        private GameObject _prefabs;

        public Player Player;
        public Camera Camera;
        public Container Chest;
        /// <summary>
        /// Filled in creation order: hoe, cultivator, hammer.
        /// </summary>
        public readonly List<PieceTable> Tables = new List<PieceTable>();

        /// <summary>
        /// Keys carry a leading '$' as item and piece names do; Build stores each without it, so
        /// "$item_hoe" is stored as "item_hoe".
        /// </summary>
        public static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            ["$item_hoe"] = "Hoe", ["$item_cultivator"] = "Cultivator", ["$item_hammer"] = "Hammer",
            ["$item_axe_bronze"] = "Axe", ["$item_pickaxe_antler"] = "Pickaxe", ["$item_stone"] = "Stone",
            ["$item_grausten"] = "Grausten", ["$item_wood"] = "Wood", ["$item_carrotseeds"] = "Carrot seeds",
            ["$item_turnipseeds"] = "Turnip seeds", ["$item_carrot"] = "Carrot", ["$item_turnip"] = "Turnip",
            ["$item_barley"] = "Barley", ["$piece_mudroad"] = "Level ground", ["$piece_raise"] = "Raise ground",
            ["$piece_path"] = "Pathen", ["$piece_pavedroad"] = "Paved road", ["$piece_cultivate"] = "Cultivate",
            ["$piece_replant"] = "Replant", ["$piece_sapling_carrot"] = "Carrot sapling",
            ["$piece_sapling_turnip"] = "Turnip sapling", ["$piece_sapling_barley"] = "Barley sapling",
            ["$piece_woodwall"] = "Wood wall", ["$piece_workbench"] = "Workbench", ["$piece_chest"] = "Chest", ["$piece_stonecutter"] = "Stonecutter",
            ["$msg_toolbroken"] = "Your tool is broken", ["$msg_missingstation"] = "Requires a crafting station",
            ["$msg_privatezone"] = "This area is protected", ["$msg_missingrequirement"] = "Missing requirements",
            ["$inventory_pickup"] = "Pick up",
        };

        public void Build()
        {
            foreach (var pair in English)
            {
                Localization.instance.m_translations[pair.Key.Substring(1)] = pair.Value;
            }
            _prefabs = new GameObject("_Prefabs");
            // Each template stays active itself; only its parent is inactive. A copy made with
            // Instantiate and no parent therefore lands at the root and is active.
            _prefabs.SetActive(false);

            var managers = new GameObject("_GameMain");
            managers.AddComponent<ZNet>();
            managers.AddComponent<ZNetScene>();
            managers.AddComponent<ZoneSystem>();
            managers.AddComponent<ClutterSystem>();
            managers.AddComponent<MessageHud>();
            managers.AddComponent<Hud>();

            // Flat Meadows around the origin, with one AshLands chunk of lava within reach.
            for (int cx = -2; cx <= 2; cx++)
            {
                for (int cz = -2; cz <= 2; cz++)
                {
                    // Only the chunk at (16, -16) is AshLands.
                    bool ash = cx == 1 && cz == -1;
                    Chunk(cx * ChunkSize, cz * ChunkSize, ash ? Heightmap.Biome.AshLands : Heightmap.Biome.Meadows);
                }
            }

            // Materials stack to 50, seeds to 100.
            ItemDrop stone = Item("Stone", "$item_stone", 50);
            ItemDrop grausten = Item("Grausten", "$item_grausten", 50);
            ItemDrop wood = Item("Wood", "$item_wood", 50);
            ItemDrop carrotSeeds = Item("CarrotSeeds", "$item_carrotseeds", 100);
            ItemDrop turnipSeeds = Item("TurnipSeeds", "$item_turnipseeds", 100);
            ItemDrop carrot = Item("Carrot", "$item_carrot", 50);
            ItemDrop turnip = Item("Turnip", "$item_turnip", 50);
            ItemDrop barley = Item("Barley", "$item_barley", 50);

            // The hoe table gets four terrain pieces. Raise and paved road cost 2 stone each; the
            // others pass no cost, which gives them an empty resource array.
            PieceTable hoeTable = Table("_HoePieceTable");
            TerrainPiece(hoeTable, "mud_road_v2", "$piece_mudroad", s =>
            {
                s.m_level = true; s.m_levelRadius = 2f; s.m_smooth = true; s.m_smoothRadius = 3f;
                s.m_paintCleared = true; s.m_paintType = TerrainModifier.PaintType.Dirt; s.m_paintRadius = 2f;
            });
            TerrainPiece(hoeTable, "raise_v2", "$piece_raise", s =>
            {
                s.m_raise = true; s.m_raiseRadius = 2f; s.m_raiseDelta = 1f; s.m_raisePower = 1f;
                s.m_smooth = true; s.m_smoothRadius = 3f;
            }, Requirement(stone, 2));
            TerrainPiece(hoeTable, "path_v2", "$piece_path", s =>
            {
                s.m_paintCleared = true; s.m_paintType = TerrainModifier.PaintType.Dirt; s.m_paintRadius = 2f;
            });
            TerrainPiece(hoeTable, "paved_road_v2", "$piece_pavedroad", s =>
            {
                s.m_level = true; s.m_levelRadius = 2f; s.m_smooth = true; s.m_smoothRadius = 3f;
                s.m_paintCleared = true; s.m_paintType = TerrainModifier.PaintType.Paved; s.m_paintRadius = 2f;
            }, Requirement(stone, 2));

            // The cultivator table gets cultivate, replant and three saplings.
            PieceTable cultivatorTable = Table("_CultivatorPieceTable");
            TerrainPiece(cultivatorTable, "cultivate_v2", "$piece_cultivate", s =>
            {
                s.m_paintCleared = true; s.m_paintType = TerrainModifier.PaintType.Cultivate; s.m_paintRadius = 2f;
            });
            TerrainPiece(cultivatorTable, "replant_v2", "$piece_replant", s =>
            {
                s.m_paintCleared = true; s.m_paintType = TerrainModifier.PaintType.Reset; s.m_paintRadius = 2f;
            });
            // Picking a crop yields one carrot, one turnip or two barley.
            GameObject carrotCrop = Crop("Pickable_Carrot", carrot, 1);
            GameObject turnipCrop = Crop("Pickable_Turnip", turnip, 1);
            GameObject barleyCrop = Crop("Pickable_Barley", barley, 2);
            Sapling(cultivatorTable, "sapling_carrot", "$piece_sapling_carrot", carrotSeeds, carrotCrop);
            // Game data may list a plant at 0 seeds; the plug-in raises that to 1.
            Sapling(cultivatorTable, "sapling_turnip", "$piece_sapling_turnip", turnipSeeds, turnipCrop, 0);
            // Barley is sown with barley itself, one per plant.
            Sapling(cultivatorTable, "sapling_barley", "$piece_sapling_barley", barley, barleyCrop);

            PieceTable hammerTable = Table("_HammerPieceTable");
            // The wall is a template under _Prefabs and serves twice: as the hammer's only piece
            // and, instantiated, as a wall already standing near the tree.
            GameObject wall = Prefab("woodwall");
            Piece wallPiece = wall.AddComponent<Piece>();
            wallPiece.m_name = "$piece_woodwall";
            wallPiece.m_resources = new[] { Requirement(wood, 2) };
            Solid(wall, new Vector3(2f, 2f, 0.2f), "piece");
            hammerTable.m_pieces.Add(wall);

            // Tools stack to 1, use durability and cost 5 stamina a swing. The axe and pickaxe get
            // no piece table, so only their skill types set them apart.
            Tool("Hoe", "$item_hoe", hoeTable);
            Tool("Cultivator", "$item_cultivator", cultivatorTable);
            Tool("Hammer", "$item_hammer", hammerTable);
            Tool("AxeBronze", "$item_axe_bronze", null).m_itemData.m_shared.m_skillType = Skills.SkillType.Axes;
            Tool("PickaxeAntler", "$item_pickaxe_antler", null).m_itemData.m_shared.m_skillType = Skills.SkillType.Pickaxes;

            // ObjectDB wakes (hooked by the plug-in) once it holds every item.
            var dbObject = new GameObject("_ObjectDB");
            // Unity defers Awake on an inactive GameObject, so ObjectDB's Awake runs at
            // SetActive(true), with m_items already filled.
            dbObject.SetActive(false);
            ObjectDB db = dbObject.AddComponent<ObjectDB>();
            db.m_items.AddRange(_items.Values.Select(i => i.gameObject));
            dbObject.SetActive(true);

            var cameraObject = new GameObject("Main Camera");
            Camera = cameraObject.AddComponent<Camera>();
            cameraObject.AddComponent<GameCamera>();

            var playerObject = new GameObject("Player");
            // The player stands on the ground at the origin, in the middle of the chunk grid.
            playerObject.transform.position = new Vector3(0f, Ground, 0f);
            Player = playerObject.AddComponent<Player>();
            // Built uses this ID as the creator of placed pieces; the ward below uses 2 to belong
            // to someone else.
            Player.m_playerID = 1;
            // The player has built walls before, so the hammer's menu knows one.
            Player.m_knownRecipes.Add("$piece_woodwall");
            // One of each tool, looked up in _items by prefab name.
            foreach (string name in new[] { "Hoe", "Cultivator", "Hammer", "AxeBronze", "PickaxeAntler" })
            {
                Player.GetInventory().AddItem(_items[name].gameObject, 1);
            }
            Player.GetInventory().AddItem(stone.gameObject, 30);
            Player.GetInventory().AddItem(grausten.gameObject, 10);
            Player.GetInventory().AddItem(carrotSeeds.gameObject, 10);
            Player.GetInventory().AddItem(turnipSeeds.gameObject, 5);

            Station("piece_workbench", "$piece_workbench", new Vector3(-5f, Ground, 6f));
            Station("piece_stonecutter", "$piece_stonecutter", new Vector3(-7f, Ground, 4f));

            GameObject chest = Place("piece_chest_wood", new Vector3(4f, Ground, -6f));
            // The chest's 20 seeds and 40 stone are what nearby-chest pulling can draw on.
            Chest = chest.AddComponent<Container>();
            Chest.GetInventory().AddItem(carrotSeeds.gameObject, 20);
            Chest.GetInventory().AddItem(stone.gameObject, 40);
            // Built adds the Piece component, so the name can only be set after it.
            Built(chest);
            chest.GetComponent<Piece>().m_name = "$piece_chest";
            Solid(chest, new Vector3(1f, 1f, 1f), "piece");

            // Ripe crops a few metres off.
            for (int i = 0; i < 3; i++)
            {
                Object.Instantiate(barleyCrop, new Vector3(6f + i, Ground, 8f), Quaternion.identity);
            }
            for (int i = 0; i < 2; i++)
            {
                Object.Instantiate(carrotCrop, new Vector3(6f + i, Ground, 10f), Quaternion.identity);
            }

            GameObject tree = Place("Beech1", new Vector3(-8f, Ground, 0f));
            tree.AddComponent<ZNetView>();
            // Felling the tree drops wood, and breaking the rock drops stone.
            tree.AddComponent<TreeBase>().m_dropWhenDestroyed.m_drops.Add(wood.gameObject);
            Solid(tree, new Vector3(0.8f, 6f, 0.8f), "static_solid");

            GameObject builtWall = Object.Instantiate(wall, new Vector3(-8f, Ground, 2f), Quaternion.identity);
            // The placed wall copy is marked as built by the player, like the stations and the
            // chest.
            builtWall.GetComponent<Piece>().SetCreator(Player.m_playerID, default);

            GameObject rock = Place("rock1", new Vector3(-10f, Ground, -3f));
            rock.AddComponent<ZNetView>();
            rock.AddComponent<MineRock>().m_dropItems.m_drops.Add(stone.gameObject);
            Solid(rock, new Vector3(1.5f, 1.5f, 1.5f), "static_solid");

            // Another player's ward further off.
            GameObject ward = Place("guard_stone", new Vector3(-12f, Ground, -12f));
            PrivateArea area = ward.AddComponent<PrivateArea>();
            area.m_radius = 5f;
            area.m_ownerID = 2;
            Built(ward);
            // Built first sets the creator to the player's ID; this overwrites it with 2, matching
            // the ward's owner.
            ward.GetComponent<Piece>().m_creator = 2;
        }

        /// <summary>
        /// The name is trimmed and compared case-insensitively with each prefab name and each
        /// display name. The first match in dictionary order wins, and null means none.
        /// </summary>
        public ItemDrop FindItem(string name)
        {
            string key = name.Trim();
            return _items.Values.FirstOrDefault(i => string.Equals(i.name, key, System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(Localization.instance.Localize(i.m_itemData.m_shared.m_name), key, System.StringComparison.OrdinalIgnoreCase));
        }

        private void Chunk(float x, float z, Heightmap.Biome biome)
        {
            var go = new GameObject($"Terrain {x} {z}");
            go.transform.position = new Vector3(x, 0f, z);
            Heightmap hm = go.AddComponent<Heightmap>();
            hm.m_width = ChunkSize;
            hm.m_biome = biome;
            // 17 × 17 = 289 vertices; each gets the Ground height and a colour of its own in the
            // base mask.
            int verts = (ChunkSize + 1) * (ChunkSize + 1);
            hm.m_buildData = new Heightmap.BuildData { m_baseMask = new Color[verts] };
            for (int i = 0; i < verts; i++)
            {
                hm.m_buildData.m_baseHeights.Add(Ground);
                // Alpha marks lava in the AshLands.
                hm.m_buildData.m_baseMask[i] = new Color(0f, 0f, 0f, biome == Heightmap.Biome.AshLands ? 1f : 0f);
            }
            hm.Poke(0, false);
        }

        private GameObject Prefab(string name)
        {
            var go = new GameObject(name);
            // Passing false keeps the local transform, so each template sits at the root's origin.
            go.transform.SetParent(_prefabs.transform, false);
            return go;
        }

        private ItemDrop Item(string prefabName, string name, int maxStack)
        {
            ItemDrop item = Prefab(prefabName).AddComponent<ItemDrop>();
            item.m_itemData.m_shared.m_name = name;
            item.m_itemData.m_shared.m_maxStackSize = maxStack;
            // The drop prefab is the template itself.
            item.m_itemData.m_dropPrefab = item.gameObject;
            // Dropped items lie on the item layer, where pickups look for them.
            Solid(item.gameObject, new Vector3(0.3f, 0.3f, 0.3f), "item");
            // Registering here is what puts the item into ObjectDB and makes it findable by
            // FindItem.
            _items[prefabName] = item;
            return item;
        }

        private ItemDrop Tool(string prefabName, string name, PieceTable table)
        {
            ItemDrop tool = Item(prefabName, name, 1);
            tool.m_itemData.m_shared.m_buildPieces = table;
            tool.m_itemData.m_shared.m_useDurability = true;
            tool.m_itemData.m_shared.m_attack = new Attack { m_attackAnimation = "swing_hoe", m_attackStamina = 5f };
            return tool;
        }

        private PieceTable Table(string name)
        {
            PieceTable table = Prefab(name).AddComponent<PieceTable>();
            Tables.Add(table);
            return table;
        }

        private static Piece.Requirement Requirement(ItemDrop item, int amount)
        {
            return new Piece.Requirement { m_resItem = item, m_amount = amount };
        }

        /// <summary>
        /// A terrain piece is a ground piece that cannot be rotated. Its description token is the
        /// name plus "_description", and the callback receives the settings of the piece's new
        /// TerrainOp. The _GhostOnly child is added empty under the piece.
        /// </summary>
        private void TerrainPiece(PieceTable table, string prefabName, string name, System.Action<TerrainOp.Settings> settings, params Piece.Requirement[] cost)
        {
            GameObject go = Prefab(prefabName);
            Piece piece = go.AddComponent<Piece>();
            piece.m_name = name;
            piece.m_description = name + "_description";
            piece.m_resources = cost;
            piece.m_groundPiece = true;
            piece.m_canRotate = false;
            settings(go.AddComponent<TerrainOp>().m_settings);
            var ghost = new GameObject("_GhostOnly");
            ghost.transform.SetParent(go.transform, false);
            table.m_pieces.Add(go);
        }

        private GameObject Crop(string prefabName, ItemDrop drop, int amount)
        {
            GameObject go = Prefab(prefabName);
            go.AddComponent<ZNetView>();
            Pickable pickable = go.AddComponent<Pickable>();
            pickable.m_itemPrefab = drop.gameObject;
            pickable.m_amount = amount;
            Solid(go, new Vector3(0.6f, 0.8f, 0.6f), "piece");
            return go;
        }

        /// <summary>
        /// seeds defaults to 1. The sapling can only be placed on cultivated ground and grows into
        /// the given crop template in the Meadows.
        /// </summary>
        private void Sapling(PieceTable table, string prefabName, string name, ItemDrop seed, GameObject grown, int seeds = 1)
        {
            GameObject go = Prefab(prefabName);
            Piece piece = go.AddComponent<Piece>();
            piece.m_name = name;
            piece.m_description = name + "_description";
            piece.m_resources = new[] { Requirement(seed, seeds) };
            piece.m_cultivatedGroundOnly = true;
            go.AddComponent<ZNetView>();
            Plant plant = go.AddComponent<Plant>();
            plant.m_grownPrefabs = new[] { grown };
            plant.m_needCultivatedGround = true;
            plant.m_biome = Heightmap.Biome.Meadows;
            // Saplings lie on piece_nonsolid, unlike crops and stations, which use the piece
            // layer.
            Solid(go, new Vector3(0.4f, 0.5f, 0.4f), "piece_nonsolid");
            table.m_pieces.Add(go);
        }

        /// <summary>
        /// Placed objects are roots rather than children of _Prefabs, so they are active in the
        /// scene.
        /// </summary>
        private static GameObject Place(string name, Vector3 position)
        {
            var go = new GameObject(name);
            go.transform.position = position;
            return go;
        }

        private void Built(GameObject go)
        {
            // An existing Piece is reused; otherwise one is added. Its creator is always the
            // player.
            Piece piece = go.GetComponent<Piece>() ?? go.AddComponent<Piece>();
            piece.SetCreator(Player.m_playerID, default);
        }

        private void Station(string prefabName, string name, Vector3 position)
        {
            GameObject go = Place(prefabName, position);
            Built(go);
            // The station and its Piece carry the same name token.
            go.AddComponent<CraftingStation>().m_name = name;
            go.GetComponent<Piece>().m_name = name;
            Solid(go, new Vector3(1.5f, 1f, 1f), "piece");
        }

        private static void Solid(GameObject go, Vector3 size, string layer)
        {
            // Objects are found by layer, such as the item layer for pickups and the piece and
            // static_solid layers.
            go.layer = LayerMask.NameToLayer(layer);
            BoxCollider box = go.AddComponent<BoxCollider>();
            box.size = size;
            // The box is raised by half its height so it stands on the object's origin; a 6 m tall
            // tree box spans 0 to 6 m above its base.
            box.center = new Vector3(0f, size.y / 2f, 0f);
        }
    }
}
