/*
 * Records terrain edits and planted-crop batches as undoable entries, all held in static state
 * shared by every caller. A terrain edit is opened by BeginOperation or BeginMultiPointOperation,
 * which snapshot the affected chunks into a pending entry. ExtendContinuousOperation adds newly
 * reached chunks while dragging. EndOperation then captures after-snapshots, drops chunks that did
 * not change, and pushes the entry onto a bounded undo list. Between StartContinuousSweep and
 * FinishContinuousSweep, EndOperation holds the entry open, so a whole sweep becomes one step.
 * Undo restores before-snapshots, or destroys planted objects and refunds seeds; Redo reapplies
 * after-snapshots.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SmarterHoe.Undo
{
    public enum UndoModifierMode
    {
        AltOrControl,
        LeftAlt,
        LeftControl,
        None
    }

    public static class UndoManager
    {
        /// <summary>
        /// A linked list so the newest entry can be taken from the end by Undo while the oldest is
        /// trimmed from the front when the configured maximum is exceeded.
        /// </summary>
        private static readonly LinkedList<UndoEntry> _undoStack = new LinkedList<UndoEntry>();
        /// <summary>
        /// Holds entries undone since the last new action; recording any new terrain or planting
        /// entry clears it.
        /// </summary>
        private static readonly Stack<UndoEntry> _redoStack = new Stack<UndoEntry>();

        /// <summary>
        /// While true, EndOperation returns without recording, and BeginOperation may run again
        /// while an operation is active, so all of a sweep's chunks gather into one entry.
        /// </summary>
        public static bool IsContinuousSweepActive { get; private set; } = false;

        /// <summary>
        /// Entry being filled between a begin call and EndOperation; null when nothing is pending.
        /// </summary>
        private static UndoEntry _currentEntry = null;
        /// <summary>
        /// Set by the begin calls and cleared only by EndOperation, StartContinuousSweep or
        /// ClearHistory; outside a sweep it makes a second begin a no-op.
        /// </summary>
        private static bool _isOperationActive = false;

        /// <summary>
        /// Scratch list reused by CaptureSurroundingChunks and FindTerrainCompAt; each use clears
        /// it first, so nothing in it survives between calls.
        /// </summary>
        private static readonly List<Heightmap> _tempHeightmapList = new List<Heightmap>(16);
        /// <summary>
        /// Scratch set used only when BeginMultiPointOperation gets no precollected heightmaps; as
        /// a set it holds each heightmap once.
        /// </summary>
        private static readonly HashSet<Heightmap> _multiPointHeightmaps = new HashSet<Heightmap>();

        public static int UndoCount => _undoStack.Count;

        public static int RedoCount => _redoStack.Count;

        /// <summary>
        /// Only the first call creates the entry, so during a sweep later calls keep the first
        /// call's name, center and radius and just add chunks not yet captured.
        /// </summary>
        public static void BeginOperation(string actionName, Vector3 center, float radius)
        {
            if (_isOperationActive && !IsContinuousSweepActive) return;
            if (_currentEntry == null)
            {
                _currentEntry = new UndoEntry
                {
                    ActionName = actionName,
                    Center = center,
                    Radius = radius
                };
            }
            _isOperationActive = true;

            // Capture surrounding chunks before first modification
            CaptureSurroundingChunks(center, radius, _currentEntry.BeforeSnapshots);
        }

        /// <summary>
        /// Unlike BeginOperation, this ignores sweep mode and returns whenever an operation is
        /// active. Otherwise it starts a fresh entry whose chunk set comes from the path rather
        /// than one circle.
        /// </summary>
        public static void BeginMultiPointOperation(string actionName, IList<Vector3> points, float corridorWidth, IEnumerable<Heightmap> precollectedHeightmaps = null)
        {
            if (_isOperationActive) return;
            _isOperationActive = true;
            // Center falls back to the origin for an empty point list; Center and Radius are later
            // used by Undo and Redo to reset grass when only one chunk was kept.
            _currentEntry = new UndoEntry
            {
                ActionName = actionName,
                Center = (points.Count > 0 ? points[0] : Vector3.zero),
                Radius = corridorWidth
            };

            IEnumerable<Heightmap> hmsToCapture;
            // Caller-supplied heightmaps are captured as given, after the null and duplicate
            // checks below.
            if (precollectedHeightmaps != null)
            {
                hmsToCapture = precollectedHeightmaps;
            }
            else
            {
                // Cleared because the set is static and still holds the previous path's
                // heightmaps.
                _multiPointHeightmaps.Clear();
                Plugin.CollectHeightmapsAlongPath(points, corridorWidth, _multiPointHeightmaps);
                hmsToCapture = _multiPointHeightmaps;
            }

            foreach (var hm in hmsToCapture)
            {
                if (hm == null) continue;
                Vector3 posKey = hm.transform.position;
                // The first snapshot for a position is kept, so the stored state is the one from
                // before the operation began.
                if (_currentEntry.BeforeSnapshots.ContainsKey(posKey)) continue;

                TerrainComp tc = TerrainComp.FindTerrainCompiler(posKey);
                // A chunk with no TerrainComp yet gets a snapshot built from the heightmap through
                // CapturePristine, so undo still has a state to return it to.
                TerrainChunkSnapshot snapshot = tc != null ? TerrainChunkSnapshot.Capture(tc) : TerrainChunkSnapshot.CapturePristine(hm);
                if (snapshot != null)
                {
                    _currentEntry.BeforeSnapshots[posKey] = snapshot;
                }
            }
        }

        /// <summary>
        /// Called on each drag step; if nothing is pending, it starts a new operation named
        /// "Continuous Leveling" instead of extending one.
        /// </summary>
        public static void ExtendContinuousOperation(Vector3 center, float radius)
        {
            if (!_isOperationActive || _currentEntry == null)
            {
                BeginOperation("Continuous Leveling", center, radius);
                return;
            }
            // Capture any newly encountered chunks along the drag path
            CaptureSurroundingChunks(center, radius, _currentEntry.BeforeSnapshots);
        }

        /// <summary>
        /// Turns sweep mode on and discards any pending entry without recording it, so the next
        /// BeginOperation starts the sweep's entry.
        /// </summary>
        public static void StartContinuousSweep(string actionName)
        {
            IsContinuousSweepActive = true;
            _isOperationActive = false;
            _currentEntry = null;
        }

        public static void FinishContinuousSweep()
        {
            // The flag is cleared before EndOperation because EndOperation returns early while it
            // is set; in the other order the sweep would never be recorded.
            if (!IsContinuousSweepActive) return;
            IsContinuousSweepActive = false;
            EndOperation();
        }

        public static void EndOperation()
        {
            if (!_isOperationActive || _currentEntry == null) return;

            // In sweep mode the entry stays open and active until FinishContinuousSweep.
            if (IsContinuousSweepActive) return;

            _isOperationActive = false;

            bool hasChanges = false;
            // Keys are gathered here and removed after the loop because removing from a dictionary
            // while enumerating it throws.
            List<Vector3> unchangedChunksToRemove = new List<Vector3>();

            foreach (var kvp in _currentEntry.BeforeSnapshots)
            {
                Vector3 chunkPos = kvp.Key;
                TerrainChunkSnapshot beforeSnap = kvp.Value;

                // A chunk whose TerrainComp cannot be found now cannot be compared, so it is
                // dropped from the entry along with unchanged ones.
                TerrainComp tc = TerrainComp.FindTerrainCompiler(chunkPos);
                if (tc != null)
                {
                    TerrainChunkSnapshot afterSnap = TerrainChunkSnapshot.Capture(tc);
                    if (afterSnap != null && HasChunkChanged(beforeSnap, afterSnap))
                    {
                        _currentEntry.AfterSnapshots[chunkPos] = afterSnap;
                        hasChanges = true;
                    }
                    else
                    {
                        // For example, if an operation captured 6 chunks and only 2 changed, the
                        // recorded entry keeps 2 before-snapshots and 2 after-snapshots under the
                        // same keys.
                        unchangedChunksToRemove.Add(chunkPos);
                    }
                }
                else
                {
                    unchangedChunksToRemove.Add(chunkPos);
                }
            }

            // Remove unchanged chunks from memory to save memory
            for (int i = 0; i < unchangedChunksToRemove.Count; i++)
            {
                _currentEntry.BeforeSnapshots.Remove(unchangedChunksToRemove[i]);
            }

            if (hasChanges)
            {
                _undoStack.AddLast(_currentEntry);

                int max = Plugin.MaxUndoStepsConfig;
                // Trims after adding: with a maximum of 20 and 20 entries stored, adding the 21st
                // removes the oldest.
                while (_undoStack.Count > max)
                {
                    _undoStack.RemoveFirst();
                }

                // A new action makes the undone entries in the redo stack obsolete.
                _redoStack.Clear();
                Plugin.LogDebugAction($"UndoManager: Operation '{_currentEntry.ActionName}' recorded at {_currentEntry.Center:F1} (Radius: {_currentEntry.Radius:F1}m, Chunks: {_currentEntry.BeforeSnapshots.Count}, UndoDepth: {_undoStack.Count})");
            }
            else
            {
                Plugin.LogDebugAction($"UndoManager: Operation '{_currentEntry.ActionName}' completed with no detectable terrain modifications.");
            }

            // The pending entry is released whether or not it was recorded, so the next begin call
            // starts fresh.
            _currentEntry = null;
        }

        /// <summary>
        /// Records a planting as its own undo step with no terrain snapshots. The ZDOID list is
        /// copied, so later changes to the caller's list do not affect the entry.
        /// </summary>
        public static void RegisterPlantedBatch(string plantName, List<ZDOID> zdos, string seedName, string seedPrefabName, int seedCount)
        {
            if (zdos == null || zdos.Count == 0) return;

            UndoEntry entry = new UndoEntry
            {
                ActionName = $"Planted {zdos.Count}x {plantName}",
                PlantedZDOs = new List<ZDOID>(zdos),
                RefundItemName = seedName,
                RefundPrefabName = seedPrefabName,
                RefundItemCount = seedCount
            };

            int max = Plugin.MaxUndoStepsConfig;
            // Trims before adding, so after the add the list holds at most the configured maximum,
            // matching EndOperation.
            while (_undoStack.Count >= max)
            {
                _undoStack.RemoveFirst();
            }

            _undoStack.AddLast(entry);
            _redoStack.Clear();

            Plugin.LogDebugAction($"UndoManager: Registered planted batch '{plantName}' ({zdos.Count} plants, seed: '{seedName}' x{seedCount}, UndoDepth: {_undoStack.Count})");
        }

        /// <summary>
        /// Takes the newest entry and returns true if it was undone; planted batches and terrain
        /// edits take separate branches.
        /// </summary>
        public static bool Undo()
        {
            if (_undoStack.Count == 0)
            {
                Plugin.LogDebugAction("UndoManager.Undo: Nothing to undo.");
                Plugin.ShowHudNotice("<color=#FFCC88>[SmarterHoe]</color> Nothing to undo.");
                return false;
            }

            UndoEntry entry = _undoStack.Last.Value;
            _undoStack.RemoveLast();

            // Planted batches are never pushed onto the redo stack, so once undone they are gone
            // from the history.
            if (entry.PlantedZDOs != null && entry.PlantedZDOs.Count > 0)
            {
                int removedCount = 0;
                for (int i = 0; i < entry.PlantedZDOs.Count; i++)
                {
                    ZDOID zid = entry.PlantedZDOs[i];

                    if (ZNetScene.instance != null)
                    {
                        GameObject go = ZNetScene.instance.FindInstance(zid);
                        if (go != null)
                        {
                            ZNetView nview = go.GetComponent<ZNetView>();
                            if (nview != null && nview.IsValid())
                            {
                                // Ownership is taken before the destroy call so it is issued by
                                // this client as owner.
                                if (!nview.IsOwner())
                                {
                                    nview.ClaimOwnership();
                                }
                            }
                            ZNetScene.instance.Destroy(go);
                            removedCount++;
                        }
                    }

                    // The ZDO is also destroyed directly, which covers plants with no loaded
                    // instance; removedCount counts only loaded instances that were destroyed.
                    if (ZDOMan.instance != null)
                    {
                        ZDO zdo = ZDOMan.instance.GetZDO(zid);
                        if (zdo != null)
                        {
                            if (!zdo.IsOwner())
                            {
                                zdo.SetOwner(ZDOMan.GetSessionID());
                            }
                            ZDOMan.instance.DestroyZDO(zdo);
                        }
                    }
                }

                if (Player.m_localPlayer != null && entry.RefundItemCount > 0)
                {
                    GameObject refundPrefab = null;
                    if (ObjectDB.instance != null)
                    {
                        // The refund prefab is looked up first by prefab name, then by using the
                        // item name as a prefab name, then by scanning all items for a shared
                        // m_name equal to the item name.
                        if (!string.IsNullOrEmpty(entry.RefundPrefabName))
                        {
                            refundPrefab = ObjectDB.instance.GetItemPrefab(entry.RefundPrefabName);
                        }

                        if (refundPrefab == null && !string.IsNullOrEmpty(entry.RefundItemName))
                        {
                            refundPrefab = ObjectDB.instance.GetItemPrefab(entry.RefundItemName);
                        }

                        if (refundPrefab == null && !string.IsNullOrEmpty(entry.RefundItemName) && ObjectDB.instance.m_items != null)
                        {
                            for (int i = 0; i < ObjectDB.instance.m_items.Count; i++)
                            {
                                GameObject maybePrefab = ObjectDB.instance.m_items[i];
                                if (maybePrefab != null)
                                {
                                    ItemDrop itemDrop = maybePrefab.GetComponent<ItemDrop>();
                                    if (itemDrop != null && itemDrop.m_itemData != null && itemDrop.m_itemData.m_shared != null && itemDrop.m_itemData.m_shared.m_name == entry.RefundItemName)
                                    {
                                        refundPrefab = maybePrefab;
                                        break;
                                    }
                                }
                            }
                        }
                    }

                    if (refundPrefab != null)
                    {
                        Inventory playerInv = Player.m_localPlayer.GetInventory();
                        ItemDrop itemDrop = refundPrefab.GetComponent<ItemDrop>();
                        // Falls back to 50 when the prefab has no item data and never goes below
                        // 1. For example, refunding 120 seeds with a stack size of 50 adds stacks
                        // of 50, 50 and 20.
                        int maxStack = Mathf.Max(1, itemDrop?.m_itemData?.m_shared?.m_maxStackSize ?? 50);

                        int remainingRefund = entry.RefundItemCount;
                        while (remainingRefund > 0)
                        {
                            int stackAmount = Mathf.Min(remainingRefund, maxStack);
                            // A stack the inventory cannot take, or every stack when there is no
                            // inventory, is spawned one unit above the player with its stack size
                            // set.
                            if (playerInv == null || !playerInv.AddItem(refundPrefab, stackAmount))
                            {
                                GameObject dropped = UnityEngine.Object.Instantiate(refundPrefab, Player.m_localPlayer.transform.position + Vector3.up, Quaternion.identity);
                                ItemDrop droppedItem = dropped.GetComponent<ItemDrop>();
                                if (droppedItem != null)
                                {
                                    droppedItem.SetStack(stackAmount);
                                }
                            }
                            remainingRefund -= stackAmount;
                        }
                    }
                    else if (!string.IsNullOrEmpty(entry.RefundPrefabName))
                    {
                        Player.m_localPlayer.GetInventory()?.AddItem(entry.RefundPrefabName, entry.RefundItemCount, 1, 0, 0L, "", false, false);
                    }
                    else if (!string.IsNullOrEmpty(entry.RefundItemName))
                    {
                        Player.m_localPlayer.GetInventory()?.AddItem(entry.RefundItemName, entry.RefundItemCount, 1, 0, 0L, "", false, false);
                    }
                }

                // The notice reports the stored count even if no player was present or no refund
                // could be placed.
                string refundStr = entry.RefundItemCount > 0 ? $" (Refunded {entry.RefundItemCount} seeds)" : "";
                Plugin.LogDebugAction($"UndoManager.Undo: Planted batch '{entry.ActionName}' undone (Removed {removedCount} plants, Refunded: '{entry.RefundItemName}' x{entry.RefundItemCount}). Remaining undo steps: {_undoStack.Count}");
                Plugin.ShowHudNotice($"<color=#88FF88>[SmarterHoe]</color> <b>Undid: {entry.ActionName}</b>{refundStr}");
                return true;
            }

            int restoredCount = 0;
            int missingCount = 0;

            foreach (var kvp in entry.BeforeSnapshots)
            {
                Vector3 chunkPos = kvp.Key;
                TerrainChunkSnapshot snap = kvp.Value;

                // FindTerrainCompAt may create a terrain compiler, so chunks captured through
                // CapturePristine can still be restored.
                TerrainComp tc = FindTerrainCompAt(chunkPos);
                if (tc != null)
                {
                    snap.Restore(tc);
                    restoredCount++;
                }
                else
                {
                    missingCount++;
                }
            }

            if (ClutterSystem.instance != null)
            {
                // With several chunks, grass is reset in a 35-unit radius around each chunk
                // position; with one, around the operation center at its radius plus 3.
                if (entry.BeforeSnapshots.Count > 1)
                {
                    foreach (Vector3 chunkPos in entry.BeforeSnapshots.Keys)
                    {
                        ClutterSystem.instance.ResetGrass(chunkPos, 35f);
                    }
                }
                else
                {
                    ClutterSystem.instance.ResetGrass(entry.Center, entry.Radius + 3f);
                }
            }

            Plugin.LogDebugAction($"UndoManager.Undo: Terrain op '{entry.ActionName}' undone. Chunks restored: {restoredCount}/{entry.BeforeSnapshots.Count} (Missing: {missingCount}). Remaining undo steps: {_undoStack.Count}");

            // Only a fully failed undo puts the entry back on top; if some chunks restored, it
            // moves to redo and the missing chunks stay as they are.
            if (missingCount > 0 && restoredCount == 0)
            {
                _undoStack.AddLast(entry);
                Plugin.ShowHudNotice("<color=#FFCC88>[SmarterHoe]</color> Cannot undo: terrain chunk is too far away to load. Move closer and try again.");
                return false;
            }

            _redoStack.Push(entry);
            // The step count uses plural wording above one, for example "2 steps remaining", and a
            // separate message when the list is empty.
            Plugin.ShowHudNotice(_undoStack.Count > 0 ? $"<color=#88FF88>[SmarterHoe]</color> <b>Undid: {entry.ActionName}</b> ({_undoStack.Count} step{(_undoStack.Count > 1 ? "s" : "")} remaining)" : $"<color=#88FF88>[SmarterHoe]</color> <b>Undid: {entry.ActionName}</b> (No more undo steps)");
            return true;
        }

        public static bool Redo()
        {
            if (_redoStack.Count == 0)
            {
                Plugin.LogDebugAction("UndoManager.Redo: Nothing to redo.");
                Plugin.ShowHudNotice("<color=#FFCC88>[SmarterHoe]</color> Nothing to redo.");
                return false;
            }

            // Returns true if the newest undone entry was reapplied.
            UndoEntry entry = _redoStack.Pop();

            // Undo never pushes planted entries here; if one is present it is put back and stays
            // on top.
            if (entry.PlantedZDOs != null)
            {
                _redoStack.Push(entry);
                Plugin.ShowHudNotice("<color=#FFCC88>[SmarterHoe]</color> Redo is not supported for planted crops.");
                return false;
            }

            int restoredCount = 0;
            int missingCount = 0;

            // AfterSnapshots holds only the chunks EndOperation found changed, so redo rewrites
            // exactly those chunks.
            foreach (var kvp in entry.AfterSnapshots)
            {
                Vector3 chunkPos = kvp.Key;
                TerrainChunkSnapshot snap = kvp.Value;

                TerrainComp tc = FindTerrainCompAt(chunkPos);
                if (tc != null)
                {
                    snap.Restore(tc);
                    restoredCount++;
                }
                else
                {
                    missingCount++;
                }
            }

            if (ClutterSystem.instance != null)
            {
                if (entry.AfterSnapshots.Count > 1)
                {
                    foreach (Vector3 chunkPos in entry.AfterSnapshots.Keys)
                    {
                        ClutterSystem.instance.ResetGrass(chunkPos, 35f);
                    }
                }
                else
                {
                    ClutterSystem.instance.ResetGrass(entry.Center, entry.Radius + 3f);
                }
            }

            Plugin.LogDebugAction($"UndoManager.Redo: Terrain op '{entry.ActionName}' redone. Chunks restored: {restoredCount}/{entry.AfterSnapshots.Count} (Missing: {missingCount}). Remaining redo steps: {_redoStack.Count}");

            // As in Undo, the entry goes back to redo only when no chunk could be restored.
            if (missingCount > 0 && restoredCount == 0)
            {
                _redoStack.Push(entry);
                Plugin.ShowHudNotice("<color=#FFCC88>[SmarterHoe]</color> Cannot redo: terrain chunk is too far away to load. Move closer and try again.");
                return false;
            }

            _undoStack.AddLast(entry);
            Plugin.ShowHudNotice($"<color=#55FF55>[SmarterHoe]</color> <b>Redid: {entry.ActionName}</b>");
            return true;
        }

        /// <summary>
        /// Also drops any pending entry and leaves sweep mode, so an open operation is discarded
        /// without being recorded.
        /// </summary>
        public static void ClearHistory()
        {
            _undoStack.Clear();
            _redoStack.Clear();
            _currentEntry = null;
            _isOperationActive = false;
            IsContinuousSweepActive = false;
        }

        /// <summary>
        /// Snapshots every heightmap in the circle whose position is not already a key, so repeated
        /// calls along a drag only capture chunks reached for the first time.
        /// </summary>
        private static void CaptureSurroundingChunks(Vector3 center, float radius, Dictionary<Vector3, TerrainChunkSnapshot> targetDict)
        {
            // Add 4m margin to cover neighboring chunks accurately
            float captureRadius = radius + 4.0f;
            _tempHeightmapList.Clear();
            Heightmap.FindHeightmap(center, captureRadius, _tempHeightmapList);
            for (int i = 0; i < _tempHeightmapList.Count; i++)
            {
                Heightmap hm = _tempHeightmapList[i];
                if (hm == null) continue;
                Vector3 posKey = hm.transform.position;
                if (targetDict.ContainsKey(posKey)) continue;

                TerrainComp tc = TerrainComp.FindTerrainCompiler(posKey);
                TerrainChunkSnapshot snapshot = tc != null ? TerrainChunkSnapshot.Capture(tc) : TerrainChunkSnapshot.CapturePristine(hm);
                if (snapshot != null)
                {
                    targetDict[posKey] = snapshot;
                }
            }
        }

        /// <summary>
        /// Finds the terrain compiler for a chunk key; if none exists, it looks for a heightmap
        /// within 1 unit of the key and has it create one.
        /// </summary>
        private static TerrainComp FindTerrainCompAt(Vector3 chunkPos)
        {
            TerrainComp tc = TerrainComp.FindTerrainCompiler(chunkPos);
            if (tc != null) return tc;

            _tempHeightmapList.Clear();
            Heightmap.FindHeightmap(chunkPos, 2.0f, _tempHeightmapList);
            for (int i = 0; i < _tempHeightmapList.Count; i++)
            {
                if (_tempHeightmapList[i] != null && Vector3.Distance(_tempHeightmapList[i].transform.position, chunkPos) < 1.0f)
                {
                    return _tempHeightmapList[i].GetAndCreateTerrainCompiler();
                }
            }
            return null;
        }

        /// <summary>
        /// Returns true on any difference: a missing snapshot, a different Operations value,
        /// different array lengths, or one array null and the other not. Height values must differ
        /// by more than 0.0001, while paint mask entries are compared exactly.
        /// </summary>
        private static bool HasChunkChanged(TerrainChunkSnapshot a, TerrainChunkSnapshot b)
        {
            if (a == null || b == null) return true;
            if (a.Operations != b.Operations) return true;

            if (a.LevelDelta != null && b.LevelDelta != null)
            {
                if (a.LevelDelta.Length != b.LevelDelta.Length) return true;
                for (int i = 0; i < a.LevelDelta.Length; i++)
                {
                    if (Mathf.Abs(a.LevelDelta[i] - b.LevelDelta[i]) > 0.0001f) return true;
                }
            }
            else if (a.LevelDelta != b.LevelDelta)
            {
                return true;
            }

            if (a.SmoothDelta != null && b.SmoothDelta != null)
            {
                if (a.SmoothDelta.Length != b.SmoothDelta.Length) return true;
                for (int i = 0; i < a.SmoothDelta.Length; i++)
                {
                    if (Mathf.Abs(a.SmoothDelta[i] - b.SmoothDelta[i]) > 0.0001f) return true;
                }
            }
            else if (a.SmoothDelta != b.SmoothDelta)
            {
                return true;
            }

            if (a.PaintMask != null && b.PaintMask != null)
            {
                if (a.PaintMask.Length != b.PaintMask.Length) return true;
                for (int i = 0; i < a.PaintMask.Length; i++)
                {
                    if (a.PaintMask[i] != b.PaintMask[i]) return true;
                }
            }
            else if (a.PaintMask != b.PaintMask)
            {
                return true;
            }

            return false;
        }
    }
}
