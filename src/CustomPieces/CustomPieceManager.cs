/*
 * Adds a set of custom terrain-tool pieces to the hoe's build table and keeps them out of every
 * other piece table. TryInitPieces is the main entry point. It recognises a hoe table, finds its
 * first road-like piece and builds the seven prefabs once from that piece. It then appends them,
 * merges or strips cultivator pieces, and calls EnsureAvailable to register everything in the
 * table's enabled, available and per-category collections. Shared static state links the methods:
 * the cached HoePieceTable, instance-ID sets recording which tables were initialised or given
 * pieces, and a per-piece classification cache. Quench Lava is added only while it is unlocked,
 * and it is checked again on each EnsureAvailable or AddAvailableCustomPieces call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SmarterHoe.CustomPieces
{
    public static class CustomPieceManager
    {
        /// <summary>
        /// Parent of every prefab built by CreatePiecePrefab. It is kept inactive, so those
        /// children stay inactive in the hierarchy while they sit as templates.
        /// </summary>
        private static GameObject _prefabRoot;
        /// <summary>
        /// This and the following six prefab fields are null until CreatePrefabsOnce runs. Each one
        /// is created only while it is still null, and the same object is then shared by every
        /// table it is added to.
        /// </summary>
        public static GameObject ResetTerrainPrefab;
        public static GameObject RampPrefab;
        public static GameObject AltitudeLockPrefab;
        public static GameObject SmoothTerrainPrefab;
        public static GameObject InstantPlateauPrefab;
        public static GameObject ClearDebrisPrefab;
        public static GameObject QuenchLavaPrefab;
        /// <summary>
        /// The table most recently recognised as the hoe's. It is set by the content scan in
        /// IsHoePieceTable and by TryInitPieces, EnsureAvailable and AddAvailableCustomPieces.
        /// IsTerrainToolPiece reads it to confirm terrain pieces.
        /// </summary>
        public static PieceTable HoePieceTable;
        /// <summary>
        /// Starting value, overwritten by CreatePrefabsOnce when the base road piece reports a
        /// radius above 0.1.
        /// </summary>
        public static float BaseHoeRadius = 3.4f;
        /// <summary>
        /// Instance IDs of tables that received custom or cultivator pieces. RemoveCustomPiecesFrom
        /// strips pieces only from tables whose ID is in this set.
        /// </summary>
        private static readonly HashSet<int> _tablesWithCustomPieces = new HashSet<int>();
        /// <summary>
        /// Verdicts of IsTerrainToolPiece, keyed by the Piece's instance ID when one is passed and
        /// otherwise by the GameObject's. Entries are only ever added in this class, so a cached
        /// verdict stays fixed for later calls.
        /// </summary>
        private static readonly Dictionary<int, bool> _terrainToolPieceCache = new Dictionary<int, bool>();
        /// <summary>
        /// IDs of tables on which TryInitPieces ran to the end. They are cleared by
        /// InvalidateInitializationCache and by a change of the cultivator setting, and dropped one
        /// at a time by RemoveCustomPiecesFrom.
        /// </summary>
        private static readonly HashSet<int> _initializedTables = new HashSet<int>();
        /// <summary>
        /// The EnableCultivatorOnHoe value seen on the last TryInitPieces call. When the setting
        /// changes, every table is initialised again, so the cultivator pieces get merged or
        /// removed to match.
        /// </summary>
        private static bool _lastCultivatorState = false;

        /// <summary>
        /// Creates the root lazily. Unity's overloaded null test also treats a destroyed object as
        /// null, so a root destroyed elsewhere is rebuilt on the next call. DontDestroyOnLoad keeps
        /// the templates alive across scene loads.
        /// </summary>
        private static void EnsurePrefabRoot()
        {
            if (_prefabRoot == null)
            {
                _prefabRoot = new GameObject("SmarterHoe_Prefabs");
                _prefabRoot.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_prefabRoot);
            }
        }

        /// <summary>
        /// Returns true when the player stands in the Ashlands now or has the biome recorded among
        /// known biomes. A null player always yields false, which leaves Quench Lava locked unless
        /// freebuild or no-cost mode applies.
        /// </summary>
        public static bool HasDiscoveredAshlands(Player player)
        {
            if (player == null)
            {
                return false;
            }

            if (player.GetCurrentBiome() == Heightmap.Biome.AshLands)
            {
                return true;
            }

            if (player.m_knownBiome != null)
            {
                // The final case-insensitive substring test matches any entry containing
                // "ashland", so an entry such as "$biome_ashlands" passes even if the exact
                // comparisons before it do not.
                if (player.m_knownBiome.Contains("$biome_ashlands") ||
                    player.m_knownBiome.Contains("AshLands") ||
                    player.m_knownBiome.Contains("Ashlands") ||
                    player.m_knownBiome.Any(b => b.IndexOf("ashland", StringComparison.OrdinalIgnoreCase) >= 0))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Decides in three stages whether a table belongs to the hoe. First it looks at the table
        /// name, then at the cached HoePieceTable, then at the table's contents. Only the content
        /// scan stores the table as HoePieceTable as a side effect.
        /// </summary>
        public static bool IsHoePieceTable(PieceTable pieceTable)
        {
            if (pieceTable == null)
            {
                return false;
            }

            if (!string.IsNullOrEmpty(pieceTable.name))
            {
                // The exclusions run before the "Hoe" test, so a name containing both words, such
                // as "HoeHammer", counts as not a hoe table. Such a name is rejected even when
                // that table is the cached HoePieceTable.
                if (pieceTable.name.IndexOf("Hammer", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                if (pieceTable.name.IndexOf("Cultivator", StringComparison.OrdinalIgnoreCase) >= 0) return false;
                if (pieceTable.name.IndexOf("Hoe", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }

            if (HoePieceTable != null && pieceTable == HoePieceTable)
            {
                return true;
            }

            if (pieceTable.m_pieces == null)
            {
                return false;
            }

            // Content fallback for tables whose name says nothing: the first entry whose name
            // begins with a vanilla road, path or raise prefix marks the table as the hoe's.
            for (int i = 0; i < pieceTable.m_pieces.Count; i++)
            {
                GameObject piece = pieceTable.m_pieces[i];
                if (piece != null)
                {
                    string name = piece.name;
                    if (name.StartsWith("mud_road") || name.StartsWith("path") || name.StartsWith("paved_road") || name.StartsWith("raise"))
                    {
                        HoePieceTable = pieceTable;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Undoes the injection on a table judged not to be the hoe's. The ID is always dropped
        /// from the initialised set, so a later TryInitPieces call re-checks the table. Pieces are
        /// removed only if this class recorded adding them.
        /// </summary>
        public static void RemoveCustomPiecesFrom(PieceTable pieceTable)
        {
            if (pieceTable == null)
            {
                return;
            }

            int id = pieceTable.GetInstanceID();
            _initializedTables.Remove(id);

            if (!_tablesWithCustomPieces.Contains(id))
            {
                return;
            }
            _tablesWithCustomPieces.Remove(id);

            // The custom pieces are removed from all four places a table keeps them: the prefab
            // list, the enabled and available sets, and each per-category list. Any one left
            // behind could still show in the build menu.
            if (pieceTable.m_pieces != null)
            {
                pieceTable.m_pieces.RemoveAll(delegate (GameObject p)
                {
                    return p != null && IsCustomPiece(p);
                });
            }
            if (pieceTable.m_enabledPieces != null)
            {
                pieceTable.m_enabledPieces.RemoveWhere(delegate (Piece p)
                {
                    return p != null && IsCustomPiece(p);
                });
            }
            if (pieceTable.m_availablePieces != null)
            {
                pieceTable.m_availablePieces.RemoveWhere(delegate (Piece p)
                {
                    return p != null && IsCustomPiece(p);
                });
            }
            if (pieceTable.m_availablePiecesByCategory != null)
            {
                for (int i = 0; i < pieceTable.m_availablePiecesByCategory.Count; i++)
                {
                    pieceTable.m_availablePiecesByCategory[i]?.RemoveAll(delegate (Piece p)
                    {
                        return p != null && IsCustomPiece(p);
                    });
                }
            }
        }

        /// <summary>
        /// Recognises a custom piece either by the "SmarterHoe_" object-name prefix or by an exact
        /// display name. The display names must stay identical to those passed to CreatePiecePrefab
        /// in CreatePrefabsOnce. A null m_name is treated as empty.
        /// </summary>
        public static bool IsCustomPiece(Piece piece)
        {
            if (piece == null)
            {
                return false;
            }

            string goName = piece.name;
            string displayName = piece.m_name ?? "";

            return goName.StartsWith("SmarterHoe_") ||
                   displayName == "Restore Terrain" ||
                   displayName == "Smooth Ramp" ||
                   displayName == "Level (Locked Altitude)" ||
                   displayName == "Soften Terrain" ||
                   displayName == "Instant Plateau" ||
                   displayName == "Clear Debris" ||
                   displayName == "Quench Lava";
        }

        /// <summary>
        /// The cheap name-prefix test runs first. Only when it fails is the Piece component fetched
        /// and checked by display name. A GameObject without a Piece is not custom.
        /// </summary>
        public static bool IsCustomPiece(GameObject go)
        {
            if (go == null)
            {
                return false;
            }

            if (go.name.StartsWith("SmarterHoe_"))
            {
                return true;
            }

            Piece piece = go.GetComponent<Piece>();
            return piece != null && IsCustomPiece(piece);
        }

        /// <summary>
        /// Classifies a piece as a hoe or cultivator terrain tool. The tests run in a fixed order:
        /// plant or pickable exclusion, custom names, vanilla tool names or harvest flag, then
        /// terrain or ghost components. Every verdict except the component-based fallback is
        /// cached.
        /// </summary>
        public static bool IsTerrainToolPiece(Piece piece, GameObject go = null)
        {
            if (piece == null && go == null)
            {
                return false;
            }

            // An explicit GameObject wins over the piece's own GameObject. The cache key still
            // prefers the Piece's ID, so the same piece passed with different objects shares one
            // cached entry.
            GameObject targetGO = go != null ? go : piece?.gameObject;

            if (targetGO == null)
            {
                return false;
            }

            int targetId = piece != null ? piece.GetInstanceID() : targetGO.GetInstanceID();
            if (_terrainToolPieceCache.TryGetValue(targetId, out bool cachedResult))
            {
                return cachedResult;
            }

            // Anything carrying a Plant or Pickable component, on the root or in its children, is
            // rejected first and cached as false. For example, a sapling piece with a Plant
            // component is never treated as a terrain tool.
            if (targetGO.GetComponent<Plant>() != null || (piece != null && piece.GetComponent<Plant>() != null) ||
                targetGO.GetComponent<Pickable>() != null || (piece != null && piece.GetComponent<Pickable>() != null) ||
                targetGO.GetComponentInChildren<Plant>() != null || targetGO.GetComponentInChildren<Pickable>() != null)
            {
                _terrainToolPieceCache[targetId] = false;
                return false;
            }

            string goName = piece != null ? piece.name : targetGO.name;
            string displayName = piece != null ? (piece.m_name ?? "") : "";

            // 1. Check name and prefab name containment
            if (goName.StartsWith("SmarterHoe_") ||
                targetGO.name.StartsWith("SmarterHoe_") ||
                displayName == "Smooth Ramp" ||
                displayName == "Restore Terrain" ||
                displayName == "Level (Locked Altitude)" ||
                displayName == "Soften Terrain" ||
                displayName == "Instant Plateau" ||
                displayName == "Clear Debris" ||
                displayName == "Quench Lava")
            {
                _terrainToolPieceCache[targetId] = true;
                return true;
            }

            // Vanilla hoe and cultivator pieces match by name prefix on either the piece or the
            // object, or by their localisation key or English display name. Pieces flagged
            // m_harvest count too.
            if (goName.StartsWith("paved_road") || targetGO.name.StartsWith("paved_road") ||
                goName.StartsWith("path") || targetGO.name.StartsWith("path") ||
                goName.StartsWith("mud_road") || targetGO.name.StartsWith("mud_road") ||
                goName.StartsWith("raise") || targetGO.name.StartsWith("raise") ||
                goName.StartsWith("cultivate") || targetGO.name.StartsWith("cultivate") ||
                goName.StartsWith("replant") || targetGO.name.StartsWith("replant") ||
                displayName == "$piece_cultivate" || displayName == "$piece_replant" ||
                displayName == "Cultivate" || displayName == "Replant" ||
                (piece != null && piece.m_harvest))
            {
                _terrainToolPieceCache[targetId] = true;
                return true;
            }

            // 2. Check for terrain modifiers & graphical ghost indicators
            TerrainOp op = targetGO.GetComponentInChildren<TerrainOp>(true);
            TerrainModifier mod = targetGO.GetComponentInChildren<TerrainModifier>(true);
            CircleProjector proj = targetGO.GetComponentInChildren<CircleProjector>(true);
            Transform ghostChild = targetGO.transform.Find("_GhostOnly");

            if (op != null || mod != null || proj != null || ghostChild != null ||
                (piece != null && (piece.GetComponentInChildren<TerrainOp>(true) != null ||
                                piece.GetComponentInChildren<TerrainModifier>(true) != null ||
                                piece.GetComponentInChildren<CircleProjector>(true) != null ||
                                piece.transform.Find("_GhostOnly") != null)))
            {
                // Membership in the known hoe table gives a cached true.
                if (HoePieceTable != null && HoePieceTable.m_pieces != null)
                {
                    if (HoePieceTable.m_pieces.Contains(targetGO) ||
                        (piece != null && HoePieceTable.m_pieces.Contains(piece.gameObject)))
                    {
                        _terrainToolPieceCache[targetId] = true;
                        return true;
                    }
                }
                // Outside the hoe table the answer depends on what the local player holds right
                // now, so it is returned without caching and checked again on each call.
                return Player.m_localPlayer != null && (Plugin.IsHoeEquipped(Player.m_localPlayer) || Plugin.IsCultivatorActive(Player.m_localPlayer));
            }

            _terrainToolPieceCache[targetId] = false;
            return false;
        }

        /// <summary>
        /// Forces every table through a full TryInitPieces pass on its next call.
        /// </summary>
        public static void InvalidateInitializationCache()
        {
            _initializedTables.Clear();
        }

        /// <summary>
        /// Injects the custom tools into a hoe table and registers them. It also strips them from a
        /// table that is not the hoe's.
        /// </summary>
        public static void TryInitPieces(PieceTable pieceTable)
        {
            if (pieceTable == null || pieceTable.m_pieces == null)
            {
                return;
            }

            // A changed cultivator setting clears the whole initialised set. Each table then goes
            // through the merge or strip step below again, instead of returning at the early exit.
            if (_lastCultivatorState != Plugin.EnableCultivatorOnHoe)
            {
                _initializedTables.Clear();
                _lastCultivatorState = Plugin.EnableCultivatorOnHoe;
            }

            int id = pieceTable.GetInstanceID();
            // The early exit needs both the recorded ID and ResetTerrainPrefab still in the list.
            // If something removed the pieces after initialisation, the table is rebuilt.
            if (_initializedTables.Contains(id) && ResetTerrainPrefab != null && pieceTable.m_pieces.Contains(ResetTerrainPrefab))
            {
                return;
            }

            // Null entries are purged before any scanning, so the checks below never deal with
            // destroyed prefabs.
            pieceTable.m_pieces.RemoveAll(p => p == null);

            if (!IsHoePieceTable(pieceTable))
            {
                RemoveCustomPiecesFrom(pieceTable);
                return;
            }

            HoePieceTable = pieceTable;
            GameObject basePieceObj = null;
            // The first road-like entry, in list order, becomes the template for icons, placement
            // flags, radius and the ghost preview.
            for (int i = 0; i < pieceTable.m_pieces.Count; i++)
            {
                GameObject p = pieceTable.m_pieces[i];
                if (p != null)
                {
                    string name = p.name;
                    if (name.StartsWith("mud_road") || name.StartsWith("path") || name.StartsWith("paved_road") || name.StartsWith("raise"))
                    {
                        basePieceObj = p;
                        break;
                    }
                }
            }

            // A table accepted only by its name but holding no road-like piece gets nothing. It is
            // also not marked initialised, so each call repeats the checks.
            if (basePieceObj == null)
            {
                return;
            }

            CreatePrefabsOnce(basePieceObj, pieceTable);

            if (ResetTerrainPrefab != null && !pieceTable.m_pieces.Contains(ResetTerrainPrefab))
            {
                pieceTable.m_pieces.Add(ResetTerrainPrefab);
            }
            if (RampPrefab != null && !pieceTable.m_pieces.Contains(RampPrefab))
            {
                pieceTable.m_pieces.Add(RampPrefab);
            }
            if (AltitudeLockPrefab != null && !pieceTable.m_pieces.Contains(AltitudeLockPrefab))
            {
                pieceTable.m_pieces.Add(AltitudeLockPrefab);
            }
            if (SmoothTerrainPrefab != null && !pieceTable.m_pieces.Contains(SmoothTerrainPrefab))
            {
                pieceTable.m_pieces.Add(SmoothTerrainPrefab);
            }
            if (InstantPlateauPrefab != null && !pieceTable.m_pieces.Contains(InstantPlateauPrefab))
            {
                pieceTable.m_pieces.Add(InstantPlateauPrefab);
            }
            if (ClearDebrisPrefab != null && !pieceTable.m_pieces.Contains(ClearDebrisPrefab))
            {
                pieceTable.m_pieces.Add(ClearDebrisPrefab);
            }
            // Quench Lava is unlocked by freebuild cost mode, the local player's no-cost cheat, or
            // Ashlands discovery. A null local player counts as no cheat and no discovery.
            bool quenchLavaUnlocked = (SmarterHoe.Plugin.CostMode == ResourceCostMode.Freebuild)
                || (Player.m_localPlayer != null && Player.m_localPlayer.NoCostCheat())
                || HasDiscoveredAshlands(Player.m_localPlayer);

            if (quenchLavaUnlocked && QuenchLavaPrefab != null && !pieceTable.m_pieces.Contains(QuenchLavaPrefab))
            {
                pieceTable.m_pieces.Add(QuenchLavaPrefab);
            }

            if (Plugin.EnableCultivatorOnHoe)
            {
                SyncCultivatorPieces(pieceTable);
            }
            else
            {
                RemoveCultivatorPiecesFrom(pieceTable);
            }

            // EnsureAvailable also registers the newly added prefabs in the enabled, available and
            // category collections, which the appends above did not touch. The ID is recorded only
            // after that succeeds.
            EnsureAvailable(pieceTable);
            _initializedTables.Add(id);
            Plugin.LogDebugAction($"CustomPieceManager.TryInitPieces: Initialized custom hoe tools on pieceTable '{pieceTable.name}'. Total pieces: {pieceTable.m_pieces.Count}");
        }

        /// <summary>
        /// Removes cultivator pieces from a table. A piece is matched by a Plant or Pickable
        /// component on its root object, or by a "cultivate" or "replant" name prefix. The same
        /// test is applied to all four collections.
        /// </summary>
        public static void RemoveCultivatorPiecesFrom(PieceTable pieceTable)
        {
            if (pieceTable == null || pieceTable.m_pieces == null)
            {
                return;
            }

            pieceTable.m_pieces.RemoveAll(delegate (GameObject go)
            {
                if (go == null) return false;
                if (go.GetComponent<Plant>() != null || go.GetComponent<Pickable>() != null)
                {
                    return true;
                }
                string n = go.name;
                return n.StartsWith("cultivate") || n.StartsWith("replant");
            });

            if (pieceTable.m_enabledPieces != null)
            {
                pieceTable.m_enabledPieces.RemoveWhere(delegate (Piece p)
                {
                    return p != null && (p.GetComponent<Plant>() != null || p.GetComponent<Pickable>() != null || p.name.StartsWith("cultivate") || p.name.StartsWith("replant"));
                });
            }
            if (pieceTable.m_availablePieces != null)
            {
                pieceTable.m_availablePieces.RemoveWhere(delegate (Piece p)
                {
                    return p != null && (p.GetComponent<Plant>() != null || p.GetComponent<Pickable>() != null || p.name.StartsWith("cultivate") || p.name.StartsWith("replant"));
                });
            }
            if (pieceTable.m_availablePiecesByCategory != null)
            {
                for (int i = 0; i < pieceTable.m_availablePiecesByCategory.Count; i++)
                {
                    pieceTable.m_availablePiecesByCategory[i]?.RemoveAll(delegate (Piece p)
                    {
                        return p != null && (p.GetComponent<Plant>() != null || p.GetComponent<Pickable>() != null || p.name.StartsWith("cultivate") || p.name.StartsWith("replant"));
                    });
                }
            }
        }

        /// <summary>
        /// Copies the cultivator's build pieces and categories into the hoe table. The cultivator
        /// table is looked up first in ObjectDB, then among the local player's inventory piece
        /// tables.
        /// </summary>
        public static void SyncCultivatorPieces(PieceTable hoeTable)
        {
            if (hoeTable == null || hoeTable.m_pieces == null)
            {
                return;
            }

            PieceTable cultivatorTable = null;

            if (ObjectDB.instance != null)
            {
                GameObject cultivatorItemPrefab = ObjectDB.instance.GetItemPrefab("Cultivator");
                if (cultivatorItemPrefab != null)
                {
                    ItemDrop itemDrop = cultivatorItemPrefab.GetComponent<ItemDrop>();
                    if (itemDrop != null && itemDrop.m_itemData.m_shared.m_buildPieces != null)
                    {
                        cultivatorTable = itemDrop.m_itemData.m_shared.m_buildPieces;
                    }
                }
            }

            // This fallback runs only when ObjectDB gives no table. It skips the hoe table itself
            // and accepts a table whose name contains "Cultivator" or whose pieces include a
            // cultivate or replant piece. The first match wins.
            if (cultivatorTable == null && Player.m_localPlayer != null && Player.m_localPlayer.m_inventory != null)
            {
                List<PieceTable> allTables = new List<PieceTable>();
                Player.m_localPlayer.m_inventory.GetAllPieceTables(allTables);

                for (int i = 0; i < allTables.Count; i++)
                {
                    PieceTable pt = allTables[i];
                    if (pt == null || pt == hoeTable || pt.m_pieces == null)
                        continue;

                    if (string.IsNullOrEmpty(pt.name) || pt.name.IndexOf("Cultivator", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        bool isCultivator = pt.m_pieces.Any(p => p != null && (p.name.StartsWith("cultivate") || p.name.StartsWith("replant")));
                        if (!isCultivator)
                            continue;
                    }

                    cultivatorTable = pt;
                    break;
                }
            }

            // With no cultivator table found, nothing is merged and the hoe ID is not recorded
            // here.
            if (cultivatorTable == null || cultivatorTable.m_pieces == null)
            {
                Plugin.LogDebugAction("CustomPieceManager.SyncCultivatorPieces: Cultivator piece table not found in inventory or ObjectDB.");
                return;
            }

            // Only GameObjects missing from the hoe list are appended, so repeated syncs add no
            // duplicates. The count covers new entries only.
            int count = 0;
            for (int i = 0; i < cultivatorTable.m_pieces.Count; i++)
            {
                GameObject cultivatorPiece = cultivatorTable.m_pieces[i];
                if (cultivatorPiece == null) continue;

                if (!hoeTable.m_pieces.Contains(cultivatorPiece))
                {
                    hoeTable.m_pieces.Add(cultivatorPiece);
                    count++;
                }
            }

            if (cultivatorTable.m_categories != null && hoeTable.m_categories != null)
            {
                if (hoeTable.m_categoryLabels == null)
                {
                    hoeTable.m_categoryLabels = new List<string>();
                }

                // Keeps m_categoryLabels at least as long as m_categories, since labels are read
                // by category position. For example, 3 categories and 1 label get 2 enum-name
                // labels appended. Padding comes first, so a merged category's label below lands
                // at the category's own index.
                while (hoeTable.m_categoryLabels.Count < hoeTable.m_categories.Count)
                {
                    hoeTable.m_categoryLabels.Add(hoeTable.m_categories[hoeTable.m_categoryLabels.Count].ToString());
                }
                // A category the hoe table lacks is appended together with its label. The label is
                // the cultivator's label at the same index when present, otherwise the enum name.
                // For example, with hoe categories [A] and cultivator categories [A, B], only B is
                // added, taking the cultivator's second label.
                for (int i = 0; i < cultivatorTable.m_categories.Count; i++)
                {
                    Piece.PieceCategory cultivatorCat = cultivatorTable.m_categories[i];
                    if (!hoeTable.m_categories.Contains(cultivatorCat))
                    {
                        hoeTable.m_categories.Add(cultivatorCat);
                        string label = (cultivatorTable.m_categoryLabels != null && i < cultivatorTable.m_categoryLabels.Count)
                            ? cultivatorTable.m_categoryLabels[i]
                            : cultivatorCat.ToString();
                        hoeTable.m_categoryLabels.Add(label);
                    }
                }
            }
            // The ID is recorded so RemoveCustomPiecesFrom can later act on this table.
            _tablesWithCustomPieces.Add(hoeTable.GetInstanceID());
            Plugin.LogDebugAction($"CustomPieceManager.SyncCultivatorPieces: Synchronized {count} new pieces from cultivator table '{cultivatorTable.name}' to hoe table '{hoeTable.name}' (Total cultivator pieces: {cultivatorTable.m_pieces.Count}).");
        }

        /// <summary>
        /// Makes each custom prefab usable in the hoe table by putting it into every collection the
        /// table keeps. On a table that is not the hoe's, it removes the custom pieces instead.
        /// </summary>
        public static void EnsureAvailable(PieceTable pieceTable)
        {
            if (pieceTable == null || pieceTable.m_pieces == null)
            {
                return;
            }

            if (!IsHoePieceTable(pieceTable))
            {
                RemoveCustomPiecesFrom(pieceTable);
                return;
            }

            HoePieceTable = pieceTable;
            _tablesWithCustomPieces.Add(pieceTable.GetInstanceID());

            // Null entries are purged before the Contains checks and the index loop below.
            pieceTable.m_pieces.RemoveAll(p => p == null);

            bool quenchLavaUnlocked = (SmarterHoe.Plugin.CostMode == ResourceCostMode.Freebuild)
                || (Player.m_localPlayer != null && Player.m_localPlayer.NoCostCheat())
                || HasDiscoveredAshlands(Player.m_localPlayer);

            // Any prefab not yet created is null in this list and is skipped in the loop.
            List<GameObject> prefabsToEnsure = new List<GameObject>
            {
                ResetTerrainPrefab,
                RampPrefab,
                AltitudeLockPrefab,
                SmoothTerrainPrefab,
                InstantPlateauPrefab,
                ClearDebrisPrefab
            };

            if (quenchLavaUnlocked && QuenchLavaPrefab != null)
            {
                prefabsToEnsure.Add(QuenchLavaPrefab);
            }
            else if (!quenchLavaUnlocked && QuenchLavaPrefab != null)
            {
                pieceTable.m_pieces?.Remove(QuenchLavaPrefab);
                Piece p = QuenchLavaPrefab.GetComponent<Piece>();
                if (p != null)
                {
                    pieceTable.m_enabledPieces?.Remove(p);
                    pieceTable.m_availablePieces?.Remove(p);
                    if (pieceTable.m_availablePiecesByCategory != null)
                    {
                        for (int i = 0; i < pieceTable.m_availablePiecesByCategory.Count; i++)
                            pieceTable.m_availablePiecesByCategory[i]?.Remove(p);
                    }
                }
            }

            foreach (var prefab in prefabsToEnsure)
            {
                if (prefab == null)
                    continue;

                Piece piece = prefab.GetComponent<Piece>();
                if (piece == null)
                    continue;

                if (pieceTable.m_pieces != null && !pieceTable.m_pieces.Contains(prefab))
                {
                    pieceTable.m_pieces.Add(prefab);
                }
                if (pieceTable.m_enabledPieces != null && !pieceTable.m_enabledPieces.Contains(piece))
                {
                    pieceTable.m_enabledPieces.Add(piece);
                }
                if (pieceTable.m_availablePieces != null && !pieceTable.m_availablePieces.Contains(piece))
                {
                    pieceTable.m_availablePieces.Add(piece);
                }
                if (pieceTable.m_availablePiecesByCategory != null && pieceTable.m_availablePiecesByCategory.Count > 0)
                {
                    // The category list is indexed by the enum's integer value. A value outside
                    // the list falls back to index 0, so the piece always lands in some category
                    // list when at least one exists.
                    int idx = (int)piece.m_category;
                    if (idx < 0 || idx >= pieceTable.m_availablePiecesByCategory.Count)
                    {
                        idx = 0;
                    }
                    List<Piece> categoryList = pieceTable.m_availablePiecesByCategory[idx];
                    if (categoryList != null && !categoryList.Contains(piece))
                    {
                        categoryList.Add(piece);
                    }
                }
            }

            // The cultivate and replant pieces merged by SyncCultivatorPieces are in m_pieces
            // only. Here they are also added to the enabled, available and category collections,
            // using the same index fallback as above.
            if (Plugin.EnableCultivatorOnHoe && pieceTable.m_pieces != null)
            {
                for (int i = 0; i < pieceTable.m_pieces.Count; i++)
                {
                    GameObject pGo = pieceTable.m_pieces[i];
                    if (pGo == null)
                        continue;

                    string name = pGo.name;
                    if (name.StartsWith("cultivate") || name.StartsWith("replant"))
                    {
                        Piece piece = pGo.GetComponent<Piece>();
                        if (piece != null)
                        {
                            if (pieceTable.m_enabledPieces != null && !pieceTable.m_enabledPieces.Contains(piece))
                                pieceTable.m_enabledPieces.Add(piece);
                            if (pieceTable.m_availablePieces != null && !pieceTable.m_availablePieces.Contains(piece))
                                pieceTable.m_availablePieces.Add(piece);

                            if (pieceTable.m_availablePiecesByCategory != null && pieceTable.m_availablePiecesByCategory.Count > 0)
                            {
                                int idx = (int)piece.m_category;
                                if (idx < 0 || idx >= pieceTable.m_availablePiecesByCategory.Count)
                                    idx = 0;
                                List<Piece> categoryList = pieceTable.m_availablePiecesByCategory[idx];
                                if (categoryList != null && !categoryList.Contains(piece))
                                    categoryList.Add(piece);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds the custom pieces to a caller-supplied list of Pieces rather than to the table's
        /// own collections. It applies the same rules as EnsureAvailable: strip from tables that
        /// are not the hoe's, gate Quench Lava, and add cultivate and replant pieces when enabled.
        /// </summary>
        public static void AddAvailableCustomPieces(PieceTable pieceTable, IList<Piece> list)
        {
            if (pieceTable == null || list == null)
            {
                return;
            }

            if (!IsHoePieceTable(pieceTable))
            {
                // The loop runs backwards so that RemoveAt does not shift an unchecked item into
                // the index just visited.
                for (int i = list.Count - 1; i >= 0; i--)
                {
                    if (list[i] != null && IsCustomPiece(list[i]))
                    {
                        list.RemoveAt(i);
                    }
                }
                return;
            }

            HoePieceTable = pieceTable;

            bool quenchLavaUnlocked = (SmarterHoe.Plugin.CostMode == ResourceCostMode.Freebuild)
                || (Player.m_localPlayer != null && Player.m_localPlayer.NoCostCheat())
                || HasDiscoveredAshlands(Player.m_localPlayer);

            List<GameObject> prefabsToInject = new List<GameObject>
            {
                ResetTerrainPrefab,
                RampPrefab,
                AltitudeLockPrefab,
                SmoothTerrainPrefab,
                InstantPlateauPrefab,
                ClearDebrisPrefab
            };

            // When Quench Lava is locked, it is removed from the list if present, matching the
            // table-level removal in EnsureAvailable.
            if (quenchLavaUnlocked && QuenchLavaPrefab != null)
            {
                prefabsToInject.Add(QuenchLavaPrefab);
            }
            else if (!quenchLavaUnlocked && QuenchLavaPrefab != null)
            {
                Piece p = QuenchLavaPrefab.GetComponent<Piece>();
                if (p != null)
                {
                    list.Remove(p);
                }
            }

            foreach (var prefab in prefabsToInject)
            {
                if (prefab == null)
                    continue;

                Piece piece = prefab.GetComponent<Piece>();
                // A prefab without a Piece component is skipped, and pieces already in the list
                // are not added twice.
                if (piece != null && !list.Contains(piece))
                {
                    list.Add(piece);
                }
            }

            if (Plugin.EnableCultivatorOnHoe && pieceTable.m_pieces != null)
            {
                for (int i = 0; i < pieceTable.m_pieces.Count; i++)
                {
                    GameObject pGo = pieceTable.m_pieces[i];
                    if (pGo == null)
                        continue;

                    if (pGo.name.StartsWith("cultivate") || pGo.name.StartsWith("replant"))
                    {
                        Piece piece = pGo.GetComponent<Piece>();
                        if (piece != null && !list.Contains(piece))
                        {
                            list.Add(piece);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds one inactive template object under the prefab root. Its Piece has no resource
        /// cost, no crafting station, the Misc category and rotation allowed. The placement flags
        /// are then copied from the base piece, which replaces the defaults set first, such as
        /// m_groundPiece.
        /// </summary>
        private static GameObject CreatePiecePrefab(string prefabName, string displayName, string description, Sprite icon, Piece basePiece, GameObject basePieceObj)
        {
            EnsurePrefabRoot();
            GameObject go = new GameObject(prefabName);
            go.transform.SetParent(_prefabRoot.transform, false);

            Piece pieceComponent = go.AddComponent<Piece>();
            pieceComponent.name = prefabName;
            pieceComponent.m_name = displayName;
            pieceComponent.m_description = description;
            pieceComponent.m_icon = icon;
            pieceComponent.m_resources = new Piece.Requirement[0];
            pieceComponent.m_craftingStation = null;
            pieceComponent.m_enabled = true;
            pieceComponent.m_groundPiece = true;
            pieceComponent.m_category = Piece.PieceCategory.Misc;
            pieceComponent.m_canRotate = true;
            // Casting -1 sets every bit of the flags enum, so the piece carries all usage tags.
            pieceComponent.m_usage = unchecked((Piece.UsageTagFlags)(-1));

            if (basePiece != null)
            {
                pieceComponent.m_placeEffect = basePiece.m_placeEffect;
                pieceComponent.m_groundPiece = basePiece.m_groundPiece;
                pieceComponent.m_groundOnly = basePiece.m_groundOnly;
                pieceComponent.m_clipGround = basePiece.m_clipGround;
                pieceComponent.m_clipEverything = basePiece.m_clipEverything;
                pieceComponent.m_allowAltGroundPlacement = basePiece.m_allowAltGroundPlacement;
                pieceComponent.m_noInWater = basePiece.m_noInWater;
                pieceComponent.m_allowedInDungeons = basePiece.m_allowedInDungeons;
                pieceComponent.m_noClipping = basePiece.m_noClipping;
            }

            // The base piece's "_GhostOnly" child is cloned so the new tool shows the same
            // placement preview. Instantiate would name the clone "... (Clone)", so it is renamed;
            // IsTerrainToolPiece looks the child up by this exact name.
            if (basePieceObj != null)
            {
                Transform ghostChild = basePieceObj.transform.Find("_GhostOnly");
                if (ghostChild != null)
                {
                    GameObject ghostDup = UnityEngine.Object.Instantiate<GameObject>(ghostChild.gameObject, go.transform);
                    ghostDup.name = "_GhostOnly";
                    // TerrainOp and TerrainModifier components are stripped from the copy, so the
                    // preview keeps the base piece's visuals without its terrain-changing
                    // components. DestroyImmediate removes them before the object is returned
                    // rather than at the end of the frame.
                    TerrainOp[] ops = ghostDup.GetComponentsInChildren<TerrainOp>(true);
                    foreach (var op in ops)
                    {
                        UnityEngine.Object.DestroyImmediate(op);
                    }
                    TerrainModifier[] mods = ghostDup.GetComponentsInChildren<TerrainModifier>(true);
                    foreach (var mod in mods)
                    {
                        UnityEngine.Object.DestroyImmediate(mod);
                    }
                }
            }

            return go;
        }

        /// <summary>
        /// Creates whichever of the seven prefabs are still null. It also takes the brush radius
        /// and icons from the base piece and the table.
        /// </summary>
        private static void CreatePrefabsOnce(GameObject basePieceObj, PieceTable table)
        {
            // The early return needs all seven prefabs. If any one is missing, the radius and
            // icons are worked out again, but only the missing prefabs are built.
            if (ResetTerrainPrefab != null && RampPrefab != null && AltitudeLockPrefab != null && SmoothTerrainPrefab != null && InstantPlateauPrefab != null && ClearDebrisPrefab != null && QuenchLavaPrefab != null)
            {
                return;
            }

            Piece basePiece = null;
            if (basePieceObj != null)
            {
                basePiece = basePieceObj.GetComponent<Piece>();

                TerrainOp op = basePieceObj.GetComponent<TerrainOp>();
                if (op != null && op.m_settings != null)
                {
                    // A radius of 0.1 or less is ignored, which leaves the previous BaseHoeRadius
                    // in place.
                    float r = op.m_settings.GetRadius();
                    if (r > 0.1f)
                    {
                        BaseHoeRadius = r;
                    }
                }
                else
                {
                    TerrainModifier mod = basePieceObj.GetComponent<TerrainModifier>();
                    if (mod != null)
                    {
                        // Without a TerrainOp on the root, the radius is the largest of the
                        // TerrainModifier radii whose feature is switched on. For example, level
                        // on at 3, smooth on at 4.5 and paint off gives 4.5.
                        float r = Mathf.Max(mod.m_level ? mod.m_levelRadius : 0f,
                                            mod.m_smooth ? mod.m_smoothRadius : 0f,
                                            mod.m_paintCleared ? mod.m_paintRadius : 0f);
                        if (r > 0.1f)
                        {
                            BaseHoeRadius = r;
                        }
                    }
                }
            }

            Sprite baseIcon = basePiece != null ? basePiece.m_icon : null;

            Sprite pavedRoadIcon = null;
            Sprite pathIcon = null;

            // The whole table is scanned and the last match for each prefix wins. A mud_road icon
            // replaces the base piece's icon even when the base piece came from another prefix.
            foreach (GameObject p in table.m_pieces)
            {
                if (p == null) continue;
                if (p.name.StartsWith("paved_road"))
                {
                    pavedRoadIcon = p.GetComponent<Piece>()?.m_icon;
                }
                if (p.name.StartsWith("path"))
                {
                    pathIcon = p.GetComponent<Piece>()?.m_icon;
                }
                if (p.name.StartsWith("mud_road"))
                {
                    baseIcon = p.GetComponent<Piece>()?.m_icon;
                }
            }

            // Each icon falls back down a chain when a source icon is missing. For example, the
            // ramp uses the paved-road icon, then the path icon, then the base icon. What
            // IconLoader does with the source sprite is decided there.
            var restoreIcon = IconLoader.GetRestoreIcon(pathIcon ?? baseIcon);
            var rampIcon = IconLoader.GetRampIcon(pavedRoadIcon ?? pathIcon ?? baseIcon);
            var altitudeLockIcon = IconLoader.GetAltitudeLockIcon(baseIcon);
            var softenIcon = IconLoader.GetSoftenIcon(baseIcon);
            var instantPlateauIcon = IconLoader.GetInstantPlateauIcon(baseIcon);
            var clearDebrisIcon = IconLoader.GetClearDebrisIcon(baseIcon);
            var quenchLavaIcon = IconLoader.GetQuenchLavaIcon(pavedRoadIcon ?? baseIcon);

            // The prefab names must keep their "SmarterHoe_" prefix, and the display names must
            // match the lists in IsCustomPiece and IsTerrainToolPiece. Otherwise these pieces are
            // no longer recognised as custom and will not be removed or classified.
            if (ResetTerrainPrefab == null)
            {
                ResetTerrainPrefab = CreatePiecePrefab(
                    "SmarterHoe_ResetTerrain",
                    "Restore Terrain",
                    "Restores terrain back to its original, pristine unmodified state. Erases all digging, leveling, and painting.",
                    restoreIcon,
                    basePiece,
                    basePieceObj
                );
            }

            if (RampPrefab == null)
            {
                RampPrefab = CreatePiecePrefab(
                    "SmarterHoe_Ramp",
                    "Smooth Ramp",
                    "Creates laser-smooth ramps connecting waypoints with automatic terrain carving.",
                    rampIcon,
                    basePiece,
                    basePieceObj
                );
            }

            if (AltitudeLockPrefab == null)
            {
                AltitudeLockPrefab = CreatePiecePrefab(
                    "SmarterHoe_AltitudeLock",
                    "Level (Locked Altitude)",
                    "Levels ground flat to a locked target altitude.",
                    altitudeLockIcon,
                    basePiece,
                    basePieceObj
                );
            }

            if (SmoothTerrainPrefab == null)
            {
                SmoothTerrainPrefab = CreatePiecePrefab(
                    "SmarterHoe_SmoothTerrain",
                    "Soften Terrain",
                    "Gently rounds and smooths sharp cliff creases and jagged edges without flattening.",
                    softenIcon,
                    basePiece,
                    basePieceObj
                );
            }

            if (InstantPlateauPrefab == null)
            {
                InstantPlateauPrefab = CreatePiecePrefab(
                    "SmarterHoe_InstantPlateau",
                    "Instant Plateau",
                    "Instantly levels 100% of terrain inside the brush circle to a razor-flat plateau in a single click. Hold left-click to sweep.",
                    instantPlateauIcon,
                    basePiece,
                    basePieceObj
                );
            }

            if (ClearDebrisPrefab == null)
            {
                ClearDebrisPrefab = CreatePiecePrefab(
                    "SmarterHoe_ClearDebris",
                    "Clear Debris",
                    "Clears and deletes rocks, boulders, trees, logs, stumps, bushes, and natural debris within the brush radius. Never harms player structures.",
                    clearDebrisIcon,
                    basePiece,
                    basePieceObj
                );
            }

            if (QuenchLavaPrefab == null)
            {
                QuenchLavaPrefab = CreatePiecePrefab(
                    "SmarterHoe_QuenchLava",
                    "Quench Lava",
                    "Cools and solidifies molten lava into solid, heat-resistant crust. Safe for walking.",
                    quenchLavaIcon,
                    basePiece,
                    basePieceObj
                );
            }

            UnityEngine.Debug.Log("[SmarterHoe] Custom hoe tools prefabs initialized successfully!");
        }
    }
}
