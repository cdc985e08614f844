/*
 * Turns placed feasts into a source of carryable portion items. Every feast prefab found in the
 * item database or the network scene gets a hidden portion prefab, built from the feast's first
 * building resource with a shallow copy of its food data, registered with both. Harmony patches
 * make alt use on a feast send Cost eat requests whose confirmations yield one portion. They set
 * dropped portions out again as feasts, hand back leftovers when a started feast is taken up, and
 * refuse portions in non-tombstone storage. State is shared through static tables: feast info by
 * prefab name, pending bites by feast ZDO id, and inventories mapped to their containers.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FeastPortions
{
    // Feast portions: a placed feast hands out portions to carry. A portion is
    // a new item that takes Cost servings of the feast; eating at the table
    // still takes one serving.
    [BepInPlugin(Guid, Name, Version)]
    public class FeastPortionsPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also serves as the Harmony instance id, so UnpatchSelf in OnDestroy removes only these
        /// patches.
        /// </summary>
        public const string Guid = "velvalor.feastportions";
        public const string Name = "FeastPortions";
        public const string Version = "0.1.1";

        /// <summary>
        /// Keyed by the feast prefab name with ordinal comparison; Learn fills this and the portion
        /// table together, so each entry has a matching entry there.
        /// </summary>
        private static readonly Dictionary<string, FeastInfo> _byPiece =
            new Dictionary<string, FeastInfo>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed by the portion prefab name, the feast name plus "_Portion", which is how carried
        /// items are recognised through their m_dropPrefab.
        /// </summary>
        private static readonly Dictionary<string, FeastInfo> _byPortion =
            new Dictionary<string, FeastInfo>(StringComparer.Ordinal);

        /// <summary>
        /// Used in Learn to shallow-copy the feast's SharedData, so editing the copy's name, stack
        /// size and burn time leaves the feast's own fields alone; reference fields still point at
        /// the same objects, which is why the icon array is replaced rather than edited.
        /// </summary>
        private static readonly MethodInfo _memberwiseClone =
            typeof(object).GetMethod("MemberwiseClone", BindingFlags.NonPublic | BindingFlags.Instance);

        private static ConfigEntry<bool> _takePortions;
        private static ConfigEntry<bool> _leftovers;
        private static ConfigEntry<bool> _removeEmpty;
        private static ConfigEntry<bool> _keepOut;
        private static ConfigEntry<bool> _dropAsFeast;
        private static ConfigEntry<float> _minutes;
        private static ConfigEntry<int> _cost;
        /// <summary>
        /// Parent of all portion prefabs; it is inactive, so the copies placed under it never run
        /// as live objects in the world.
        /// </summary>
        private static GameObject _root;
        /// <summary>
        /// True only while Player.RemovePiece runs: its prefix sets it and its finalizer clears it,
        /// which lets the WearNTear.Remove prefix tell a player's take-up from any other removal.
        /// </summary>
        private static bool _removing;
        private Harmony _harmony;

        /// <summary>
        /// Portions is the feast's full serving count (at least 1); it becomes the portion's max
        /// stack and the largest group SetOut places as one feast.
        /// </summary>
        private sealed class FeastInfo
        {
            public GameObject Piece;
            public ItemDrop Food;
            public int Portions;
            public GameObject Portion;
            /// <summary>
            /// The cloned food data every portion item shares; Dress rewrites it in place and
            /// Inventory_Load_Patch points loaded portions at it.
            /// </summary>
            public ItemDrop.ItemData.SharedData Shared;
        }

        /// <summary>
        /// One pending interaction with a feast, matched against the eat confirmations that come
        /// back for it.
        /// </summary>
        private sealed class Bite
        {
            /// <summary>
            /// Time.time when the bite was made; a confirmation arriving more than 5 seconds later
            /// treats the record as stale.
            /// </summary>
            public float Time;
            public bool Take;
            /// <summary>
            /// Eat confirmations still expected for a taking bite, counted down by one per
            /// confirmation.
            /// </summary>
            public int Need;
            /// <summary>
            /// Set once the portion has been handed out, so the remaining confirmations of the same
            /// bite give nothing more.
            /// </summary>
            public bool Given;
            /// <summary>
            /// The tray is empty after this bite, so the confirmation postfix may remove it.
            /// </summary>
            public bool Last;
        }

        /// <summary>
        /// At most one record per feast; a newer interaction with the same feast overwrites the
        /// older one.
        /// </summary>
        private static readonly Dictionary<ZDOID, Bite> _bites = new Dictionary<ZDOID, Bite>();

        private void Awake()
        {
            _takePortions = Config.Bind("01 General", "TakePortions", true,
                "Shift + E (alt use) on a placed feast puts one portion into the inventory instead of eating it.");
            _leftovers = Config.Bind("01 General", "LeftoversOnRemove", true,
                "Taking up a started feast with the serving tray gives the portions left "
                + "(the game gives nothing). A whole feast still comes back whole.");
            _dropAsFeast = Config.Bind("01 General", "DropAsFeast", true,
                "Dropped portions are set out as a feast again, with the servings they took. "
                + "Off: they drop as ordinary items.");
            _keepOut = Config.Bind("01 General", "KeepOutOfChests", true,
                "Portions cannot be put into chests, carts or ship storage (a tombstone still "
                + "takes them). A player without the mod does not see a portion in a chest, "
                + "and once they move anything in it the chest is saved without it. "
                + "Off: for groups where everyone has the mod.");
            _removeEmpty = Config.Bind("01 General", "RemoveEmptyFeast", true,
                "The empty serving tray disappears once you take or eat the last portion "
                + "(the game leaves it standing).");
            _cost = Config.Bind("02 Portions", "Cost", 2,
                new ConfigDescription("Servings of the feast one carried portion takes. Eating at "
                    + "the table always takes one.", new AcceptableValueRange<int>(1, 5)));
            _minutes = Config.Bind("02 Portions", "Duration", 30f,
                new ConfigDescription("How long a portion lasts once eaten, in minutes. A feast "
                    + "eaten at the table lasts 50.", new AcceptableValueRange<float>(1f, 120f)));
            // Re-dressing every known feast pushes the new duration into the shared portion data,
            // so the change applies without a restart.
            _minutes.SettingChanged += delegate
            {
                foreach (FeastInfo info in _byPiece.Values) Dress(info);
            };

            _harmony = new Harmony(Guid);
            // Each nested class carrying HarmonyPatch is patched on its own, so a missing or
            // changed target logs an error and leaves every other patch working.
            foreach (Type type in typeof(FeastPortionsPlugin).GetNestedTypes(BindingFlags.NonPublic))
            {
                if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length == 0) continue;
                try { _harmony.CreateClassProcessor(type).Patch(); }
                catch (Exception e) { Logger.LogError("Patch " + type.Name + " failed: " + e.Message); }
            }
            Logger.LogInfo(Name + " " + Version + " loaded.");
        }

        private void OnDestroy()
        {
            if (_harmony != null) _harmony.UnpatchSelf();
        }

        private static bool Russian()
        {
            return Localization.instance != null && Localization.instance.GetSelectedLanguage() == "Russian";
        }

        /// <summary>
        /// Any language other than Russian gets the English text.
        /// </summary>
        private static string T(string en, string ru)
        {
            return Russian() ? ru : en;
        }

        private static Transform Root()
        {
            // Created once on first use and kept across scene loads, so portion prefabs made
            // before a scene change stay valid.
            if (_root == null)
            {
                _root = new GameObject("FeastPortions_Prefabs");
                _root.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_root);
            }
            return _root.transform;
        }

        // The portion is a copy of the feast's first building resource, with
        // a copy of the feast's food data and the feast's icon cut down to
        // one serving.
        private static FeastInfo Learn(GameObject piece)
        {
            // Results are cached by piece name, so each feast is learned once; a piece that fails
            // any check is not cached and is tried again the next time it is seen.
            if (piece == null) return null;
            FeastInfo found;
            if (_byPiece.TryGetValue(piece.name, out found)) return found;
            Feast feast = piece.GetComponent<Feast>();
            if (feast == null) return null;
            // The food is the Feast's own food item if set, otherwise an ItemDrop on the piece
            // itself; its m_food must be positive or the piece is not treated as a feast.
            ItemDrop food = feast.m_foodItem != null ? feast.m_foodItem : piece.GetComponent<ItemDrop>();
            if (food == null || food.m_itemData == null || food.m_itemData.m_shared == null ||
                food.m_itemData.m_shared.m_food <= 0f) return null;
            Piece build = piece.GetComponent<Piece>();
            ItemDrop resource = null;
            if (build != null && build.m_resources != null)
                foreach (Piece.Requirement req in build.m_resources)
                    if (req != null && req.m_resItem != null) { resource = req.m_resItem; break; }
            // The first requirement with an item decides the portion's model; a feast without one
            // gets no portion.
            if (resource == null) return null;
            GameObject portion = UnityEngine.Object.Instantiate(resource.gameObject, Root(), false);
            // For a feast prefab named X this gives X_Portion, the name the portion lookup,
            // network registration and saved items all rely on.
            portion.name = piece.name + "_Portion";
            ItemDrop drop = portion.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = (ItemDrop.ItemData.SharedData)_memberwiseClone.Invoke(food.m_itemData.m_shared, null);
            drop.m_itemData.m_shared = shared;
            // A single portion per item, with the drop prefab pointing back at the portion, so
            // drops and saves resolve to it and not to the resource it was copied from.
            drop.m_itemData.m_stack = 1;
            drop.m_itemData.m_dropPrefab = portion;
            FeastInfo info = new FeastInfo();
            info.Piece = piece;
            info.Food = food;
            // A feast with m_eatStacks of 0 or less still counts as 1 serving, so stack sizes and
            // SetOut groups never reach zero.
            info.Portions = Math.Max(1, feast.m_eatStacks);
            info.Portion = portion;
            info.Shared = shared;
            // A new array keeps the feast's own icon array, shared through the shallow copy,
            // unchanged.
            if (shared.m_icons != null && shared.m_icons.Length > 0 && shared.m_icons[0] != null)
                shared.m_icons = new Sprite[] { SliceIcon(shared.m_icons[0]) };
            Dress(info);
            _byPiece[piece.name] = info;
            _byPortion[portion.name] = info;
            return info;
        }

        // Name and description follow the current language and the food of
        // the feast; the stack is the feast's servings, the duration the config's.
        private static void Dress(FeastInfo info)
        {
            // Localized at call time and stored already translated, which is why Register and the
            // duration setting call this again.
            ItemDrop.ItemData.SharedData food = info.Food.m_itemData.m_shared;
            string name = Localization.instance != null ? Localization.instance.Localize(food.m_name) : food.m_name;
            string desc = Localization.instance != null ? Localization.instance.Localize(food.m_description) : food.m_description;
            info.Shared.m_name = T(name + " portion", "Кусочек: " + name);
            info.Shared.m_description = T("One portion of a feast, to eat on the road.",
                "Кусочек пира, чтобы съесть в пути.") + "\n\n" + desc;
            info.Shared.m_maxStackSize = info.Portions;
            // Minutes turned into seconds, never below one minute: the default 30 gives 1800.
            info.Shared.m_foodBurnTime = Mathf.Max(1f, _minutes.Value) * 60f;
        }

        // The feast's icon with all but one slice greyed out and faded.
        private static Sprite SliceIcon(Sprite src)
        {
            try
            {
                // textureRect is the sprite's area inside its texture, which may be an atlas
                // larger than the icon.
                Rect src_rect = src.textureRect;
                Texture texture = src.texture;
                // Pixels only come out of a CPU-readable texture: route it
                // through an RT and read that back.
                RenderTexture rt = RenderTexture.GetTemporary(texture.width, texture.height, 0,
                    RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                Graphics.Blit(texture, rt);
                RenderTexture previous = RenderTexture.active;
                RenderTexture.active = rt;
                // Rounded so the pixel copy and the new sprite use whole pixel sizes.
                int w = Mathf.RoundToInt(src_rect.width);
                int h = Mathf.RoundToInt(src_rect.height);
                Texture2D copy = new Texture2D(w, h, TextureFormat.RGBA32, false);
                // Only the sprite's own rectangle is copied out of the render texture, into the
                // copy's corner at 0,0.
                copy.ReadPixels(new Rect(src_rect.x, src_rect.y, w, h), 0, 0);
                copy.Apply();
                // The previous active render texture is restored before the temporary one is
                // released, so other rendering is unaffected.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(rt);
                Color[] pixels = copy.GetPixels();
                float cx = w * 0.5f, cy = h * 0.5f;
                // The slice kept lies within this angle range around the
                // centre (atan2 with y up, degrees).
                const float angle_lo = -75f, angle_hi = 15f;
                // GetPixels stores rows bottom to top, so row minus cy grows upward, matching the
                // y-up angle.
                for (int row = 0; row < h; row++)
                    for (int col = 0; col < w; col++)
                    {
                        // With a 64 by 64 icon (centre 32,32), the pixel at row 10, column 50
                        // gives atan2(-22, 18), about -51 degrees, and keeps its colour; row 50,
                        // column 50 gives 45 degrees and is greyed. The kept wedge is the 90
                        // degrees just below and right of the centre.
                        float angle = Mathf.Atan2(row - cy, col - cx) * Mathf.Rad2Deg;
                        if (angle < angle_lo || angle > angle_hi)
                        {
                            Color c = pixels[row * w + col];
                            float g = c.grayscale;
                            // Outside pixels turn grey and keep 30% of their alpha, so the other
                            // slices still show faintly.
                            pixels[row * w + col] = new Color(g, g, g, c.a * 0.3f);
                        }
                    }
                copy.SetPixels(pixels);
                copy.Apply();
                copy.name = src.name + "_portion";
                // The new sprite covers the whole copy with a centred pivot and the source's
                // pixels per unit, so it sits in slots like the original.
                return Sprite.Create(copy, new Rect(0f, 0f, w, h),
                    new Vector2(0.5f, 0.5f), src.pixelsPerUnit);
            }
            catch (Exception e)
            {
                // A texture that refuses to be read leaves the feast's own icon.
                Debug.LogWarning("[FeastPortions] portion icon kept as the feast's: " + e.Message);
                return src;
            }
        }

        /// <summary>
        /// Feasts are found through the build piece tables of items in the database; pieces that
        /// are not feasts just return null from Learn.
        /// </summary>
        private static void Register(ObjectDB db)
        {
            if (db == null || db.m_items == null) return;
            foreach (GameObject item in db.m_items.ToArray())
            {
                if (item == null) continue;
                ItemDrop drop = item.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;
                PieceTable pieces = drop.m_itemData.m_shared.m_buildPieces;
                if (pieces == null || pieces.m_pieces == null) continue;
                foreach (GameObject piece in pieces.m_pieces) Learn(piece);
            }
            bool added = false;
            // Every known feast is dressed and its portion added once, including feasts learned
            // earlier from the network scene; the Contains check keeps repeated calls from adding
            // duplicates.
            foreach (FeastInfo info in _byPiece.Values)
            {
                Dress(info);
                if (!db.m_items.Contains(info.Portion)) { db.m_items.Add(info.Portion); added = true; }
            }
            // The private register rebuild runs only when something was added, so lookups by name
            // include the new portions.
            if (added) AccessTools.Method(typeof(ObjectDB), "UpdateRegisters").Invoke(db, null);
        }

        /// <summary>
        /// Feasts are learned straight from the scene's prefabs here, so portions exist even for
        /// feasts no build table lists.
        /// </summary>
        private static void Register(ZNetScene scene)
        {
            if (scene == null || scene.m_prefabs == null) return;
            foreach (GameObject prefab in scene.m_prefabs.ToArray())
                if (prefab != null && prefab.GetComponent<Feast>() != null) Learn(prefab);
            Dictionary<int, GameObject> named = _namedPrefabs.GetValue(scene) as Dictionary<int, GameObject>;
            foreach (FeastInfo info in _byPiece.Values)
            {
                if (!scene.m_prefabs.Contains(info.Portion)) scene.m_prefabs.Add(info.Portion);
                // The named table is keyed by the stable hash of the prefab name, so a portion
                // spawned or synced over the network resolves to the portion prefab.
                if (named != null) named[info.Portion.name.GetStableHashCode()] = info.Portion;
            }
        }

        private static readonly FieldInfo _namedPrefabs =
            AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");

        // -----------------------------------------------------------------
        // Eaten, carried, dropped and put down
        // -----------------------------------------------------------------
        private static FeastInfo InfoOf(Feast feast)
        {
            FeastInfo info;
            // GetPrefabName gives the prefab name without the instance suffix, matching the keys
            // in the feast table; an unknown name falls back to learning the scene's prefab of
            // that name.
            if (_byPiece.TryGetValue(Utils.GetPrefabName(feast.gameObject), out info)) return info;
            return Learn(ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(feast.gameObject)) : null);
        }

        private static int PortionsLeft(Feast feast)
        {
            // Servings left live in the feast's ZDO; a feast without a valid view, or one whose
            // value was never set, counts as full.
            ZNetView view = feast.GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return feast.m_eatStacks;
            return view.GetZDO().GetInt(ZDOVars.s_value, feast.m_eatStacks);
        }

        private static int Give(Player player, FeastInfo info, int count)
        {
            // Tries up to count single adds and stops at the first refusal. With count 3 and room
            // for one, it adds 1 and drops a stack of 2 in front of the player.
            Inventory inv = player.GetInventory();
            int added = 0;
            while (added < count && inv.AddItem(info.Portion.name, 1, 1, 0, 0L, "", false, true) != null) added++;
            if (added < count)
            {
                ItemDrop.ItemData drop = info.Portion.GetComponent<ItemDrop>().m_itemData.Clone();
                drop.m_dropPrefab = info.Portion;
                drop.m_stack = count - added;
                Transform t = player.transform;
                // The drop goes through the patched ItemDrop.DropItem, so with DropAsFeast on the
                // surplus is set out as a feast holding its servings.
                ItemDrop.DropItem(drop, drop.m_stack, t.position + t.forward * 0.7f + Vector3.up, t.rotation);
                player.Message(MessageHud.MessageType.Center, "$inventory_full");
            }
            // Only portions that reached the inventory are counted; dropped ones are not.
            return added;
        }

        private static FeastInfo InfoOf(ItemDrop.ItemData item)
        {
            // Only items whose drop prefab is a learned portion prefab match; the feast's own item
            // and all other items give null.
            if (item == null || item.m_dropPrefab == null) return null;
            FeastInfo info;
            return _byPortion.TryGetValue(item.m_dropPrefab.name, out info) ? info : null;
        }

        private static int Cost()
        {
            // Kept to 1 through 5 to match the setting's allowed range.
            return Mathf.Clamp(_cost.Value, 1, 5);
        }

        // Portions set out as a feast again: each group of at most a full
        // feast, placed side by side.
        private static void SetOut(FeastInfo info, int servings, Vector3 pos, Quaternion rot)
        {
            // A group never exceeds a full feast. With Portions 5 and 12 servings this places
            // feasts of 5, 5 and 2, each 0.6 m further along the rotated x axis.
            while (servings > 0)
            {
                int n = Math.Min(servings, info.Portions);
                servings -= n;
                GameObject made = UnityEngine.Object.Instantiate(info.Piece, pos, rot);
                ZNetView view = made.GetComponent<ZNetView>();
                // Without a valid view the new feast keeps its default and counts as full.
                if (view != null && view.IsValid()) view.GetZDO().Set(ZDOVars.s_value, n);
                pos += rot * new Vector3(0.6f, 0f, 0f);
            }
        }

        // Where a carried portion may be put down: ground under the feet.
        // Ships, platforms and other pieces only count when something is
        // under them: floating in the air or at sea is no table.
        private static bool Ground(Vector3 from, out Vector3 point)
        {
            // On failure point is left as the given position.
            point = from;
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            RaycastHit hit;
            // The ray starts 1.5 m above the point and reaches 6 m down, so a surface up to 4.5 m
            // below counts as ground.
            if (!Physics.Raycast(from + Vector3.up * 1.5f, Vector3.down, out hit, 6f, mask)) return false;
            // A hit more than 0.3 m below the water level is sea bottom and is refused.
            if (ZoneSystem.instance != null && hit.point.y < ZoneSystem.instance.m_waterLevel - 0.3f) return false;
            point = hit.point;
            return true;
        }

        private static void RemoveEmpty(Feast feast)
        {
            // Removal goes through WearNTear, and only when RemoveEmptyFeast is on.
            if (!_removeEmpty.Value || feast == null) return;
            WearNTear wear = feast.GetComponent<WearNTear>();
            if (wear != null) wear.Remove(true);
        }

        // -----------------------------------------------------------------
        // Keeping portions out of chests, carts and ship storage
        // (tombstones are the exception: they always take the items).
        //
        // A refused AddItem is handled like a full inventory. A feast portion
        // in storage is a phantom: a player with the mod sees it, one without
        // does not, and the next save loses it.
        // -----------------------------------------------------------------
        // Destroyed containers are swept out once the table grows past a cap.
        [HarmonyPatch(typeof(Container), "Awake")]
        private static class Container_Awake_Patch
        {
            /// <summary>
            /// Each container's inventory is recorded, so KeptOut can tell storage from a player's
            /// own inventory, which is never recorded.
            /// </summary>
            private static void Postfix(Container __instance)
            {
                Inventory inv = __instance.GetInventory();
                if (inv == null) return;
                // Past 4000 entries, records whose Container has been destroyed (Unity compares
                // them equal to null) are dropped before the new one is added.
                if (_containers.Count > 4000)
                {
                    List<Inventory> stale = new List<Inventory>();
                    foreach (KeyValuePair<Inventory, Container> rec in _containers)
                        if (rec.Value == null) stale.Add(rec.Key);
                    foreach (Inventory inv2 in stale) _containers.Remove(inv2);
                }
                _containers[inv] = __instance;
            }
        }

        /// <summary>
        /// The same check is applied to all three AddItem overloads, so a portion is refused
        /// whichever one the caller uses.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData) })]
        private static class Inventory_AddItem_Patch
        {
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (!KeptOut(__instance, item)) return true;
                __result = false;            // refused like a full chest
                return false;                // and the rest of the method never runs
            }
        }

        [HarmonyPatch(typeof(Inventory), "AddItem", new Type[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
        private static class Inventory_AddItemAt_Patch
        {
            // Returning false skips the original, so the caller sees the refusal as a full
            // inventory.
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (!KeptOut(__instance, item)) return true;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Inventory), "AddItem", new Type[]
            { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
        private static class Inventory_AddItemXY_Patch
        {
            // Same refusal for the overload that places the item at given coordinates.
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                if (!KeptOut(__instance, item)) return true;
                __result = false;
                return false;
            }
        }

        // Dropping onto an occupied slot of another grid: the item lying
        // there is checked against the inventory it would be swapped into.
        [HarmonyPatch(typeof(InventoryGrid), "DropItem")]
        private static class InventoryGrid_DropItem_Patch
        {
            /// <summary>
            /// A move inside one grid is left alone; only a swap between two inventories is
            /// checked.
            /// </summary>
            private static bool Prefix(InventoryGrid __instance, Inventory fromInventory, Vector2i pos, ref bool __result)
            {
                Inventory target = __instance.GetInventory();
                if (target == null || target == fromInventory) return true;
                ItemDrop.ItemData item = target.GetItemAt(pos.x, pos.y);
                if (item == null || !KeptOut(fromInventory, item)) return true;
                __result = false;
                return false;
            }
        }

        // Each storage registers itself: inventory -> container, so a
        // putting-away can tell a chest from a tombstone.
        private static readonly Dictionary<Inventory, Container> _containers =
            new Dictionary<Inventory, Container>();

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class ObjectDB_Awake_Patch
        {
            /// <summary>
            /// Both Awake and CopyOtherDB register portions; repeated calls add nothing twice.
            /// </summary>
            private static void Postfix(ObjectDB __instance) { Register(__instance); }
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static class ObjectDB_CopyOtherDB_Patch
        {
            private static void Postfix(ObjectDB __instance) { Register(__instance); }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetScene_Awake_Patch
        {
            /// <summary>
            /// Registers with the network scene after its own Awake has built the named prefab
            /// table.
            /// </summary>
            private static void Postfix(ZNetScene __instance) { Register(__instance); }
        }

        // Loaded portions take their feast's portion data; a feast's own
        // item stays a feast.
        [HarmonyPatch(typeof(Inventory), "Load", new Type[] { typeof(ZPackage) })]
        private static class Inventory_Load_Patch
        {
            // A loaded portion is matched by its drop prefab name and rebound to the feast's
            // shared data and portion prefab, so its name, icon and burn time match the current
            // ones; this needs Register to have run first.
            private static void Postfix(Inventory __instance)
            {
                foreach (ItemDrop.ItemData item in __instance.GetAllItems())
                {
                    if (item == null || item.m_dropPrefab == null) continue;
                    FeastInfo info;
                    if (!_byPortion.TryGetValue(item.m_dropPrefab.name, out info)) continue;
                    item.m_shared = info.Shared;
                    item.m_dropPrefab = info.Portion;
                }
            }
        }

        // Shift + E (alt use) on a feast takes one portion for Cost servings.
        // Any other use is recorded so the last serving can clear the tray.
        [HarmonyPatch(typeof(Feast), "Interact")]
        private static class Feast_Interact_Patch
        {
            private static bool Prefix(Feast __instance, Humanoid human, bool hold, bool alt, ref bool __result)
            {
                ZNetView view = __instance.GetComponent<ZNetView>();
                // Hold interactions and feasts without a valid view go to the original method
                // untouched.
                if (view == null || !view.IsValid() || hold) return true;
                int left = PortionsLeft(__instance);
                Bite bite = new Bite();
                bite.Time = Time.time;
                // For a normal serving the tray is empty afterwards only when exactly one serving
                // is left.
                bite.Last = left == 1;
                int cost = Cost();
                if (!alt || !_takePortions.Value)
                {
                    // A normal use is recorded so its confirmation can remove the empty tray, then
                    // the original eats.
                    _bites[view.GetZDO().m_uid] = bite;
                    return true;
                }
                __result = false;
                Player player = human as Player;
                // From here the original never runs; only the local player, at a feast with
                // servings left, can take a portion.
                if (player == null || player != Player.m_localPlayer || left <= 0) return false;
                if (left < cost)
                {
                    player.Message(MessageHud.MessageType.Center,
                        T("Too little left to take - eat it here", "Слишком мало, чтобы взять с собой — съешьте здесь"));
                    return false;
                }
                // Same reach as the hover text, which only shows the take option inside
                // m_useDistance.
                if (Vector3.Distance(player.transform.position, __instance.transform.position) >= __instance.m_useDistance) return false;
                FeastInfo info = InfoOf(__instance);
                if (info == null) return false;
                if (!player.GetInventory().CanAddItem(info.Portion, 1))
                {
                    player.Message(MessageHud.MessageType.Center, "$inventory_full");
                    return false;
                }
                bite.Take = true;
                bite.Need = cost;
                // A take empties the tray when exactly Cost servings are left: 2 left with Cost 2
                // sets Last.
                bite.Last = left == cost;
                _bites[view.GetZDO().m_uid] = bite;
                // One eat request per serving taken; each confirmation passes the confirmation
                // prefix. With Cost 2 the first gives the portion and the second only counts Need
                // down to 0 and closes the record.
                for (int i = 0; i < cost; i++) view.InvokeRPC("RPC_TryEat");
                __result = true;
                return false;
            }
        }

        // Confirmations of a taking bite give one portion instead of eating
        // (a short-lived record keyed by the feast's ZDO id); the Postfix
        // removes the empty tray after the last serving.
        [HarmonyPatch(typeof(Feast), "RPC_EatConfirmation")]
        private static class Feast_RPC_EatConfirmation_Patch
        {
            private static bool Prefix(Feast __instance, out Bite __state)
            {
                __state = null;
                ZNetView view = __instance.GetComponent<ZNetView>();
                if (view == null || !view.IsValid()) return true;
                ZDOID id = view.GetZDO().m_uid;
                Bite bite;
                if (!_bites.TryGetValue(id, out bite)) return true;
                // A record more than 5 seconds old is discarded and this confirmation runs the
                // original.
                if (Time.time - bite.Time > 5f)
                {
                    _bites.Remove(id);
                    return true;               // a stale record: eat on
                }
                // A normal bite's record is closed here and handed to the postfix for the
                // empty-tray check.
                if (!bite.Take)
                {
                    _bites.Remove(id);
                    __state = bite;
                    return true;
                }
                // The record stays open until every expected confirmation has arrived, and its
                // state reaches the postfix only then.
                bite.Need -= 1;
                if (bite.Need <= 0)
                {
                    _bites.Remove(id);
                    __state = bite;
                }
                // Every confirmation of a taking bite skips the original; only the first one hands
                // out a portion.
                if (bite.Given) return false;
                bite.Given = true;
                Player player = Player.m_localPlayer;
                FeastInfo info = InfoOf(__instance);
                if (player == null || info == null) return false;
                if (Give(player, info, 1) > 0)
                    player.Message(MessageHud.MessageType.TopLeft, "$msg_added " + info.Shared.m_name, 1, info.Shared.m_icons[0]);
                return false;
            }

            private static void Postfix(Feast __instance, Bite __state)
            {
                // Runs only for the confirmation that closed a record marked Last.
                if (__state != null && __state.Last) RemoveEmpty(__instance);
            }
        }

        // The hover text shows the take key, or greys it out when too few
        // servings are left.
        [HarmonyPatch(typeof(Feast), "GetHoverText")]
        private static class Feast_GetHoverText_Patch
        {
            /// <summary>
            /// Adds a line only while taking is enabled and the local player is within use
            /// distance.
            /// </summary>
            private static void Postfix(Feast __instance, ref string __result)
            {
                if (!_takePortions.Value || String.IsNullOrEmpty(__result) || Player.m_localPlayer == null) return;
                if (Vector3.Distance(Player.m_localPlayer.transform.position, __instance.transform.position) >= __instance.m_useDistance) return;
                int cost = Cost();
                // With Cost 2 the line reads "Take a portion (2 servings)"; with Cost 1 the suffix
                // is left off.
                string take = T("Take a portion", "Взять кусочек") + (cost > 1 ? T(" (" + cost + " servings)", " (" + cost + " куска)") : "");
                // Fewer servings than Cost grey the line out, matching the refusal in Interact.
                if (PortionsLeft(__instance) < cost)
                {
                    __result += "\n<color=#888888>" + take + "</color>";
                    return;
                }
                // The key placeholders are localized into the player's bound keys.
                __result += Localization.instance.Localize("\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] ") + take;
            }
        }

        // Dropping a portion: the dropped feast carries the servings the
        // portions took.
        [HarmonyPatch(typeof(Humanoid), "DropItem")]
        private static class Humanoid_DropItem_Patch
        {
            /// <summary>
            /// Only portions are handled when DropAsFeast is on; every other item drops as usual.
            /// </summary>
            private static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item, int amount, ref bool __result)
            {
                FeastInfo info = InfoOf(item);
                if (info == null || !_dropAsFeast.Value) return true;
                __result = false;
                Vector3 point;
                // The feast goes 1.2 m ahead of the player; with no ground there nothing is
                // removed and the portions stay carried.
                if (!Ground(__instance.transform.position + __instance.transform.forward * 1.2f, out point))
                {
                    __instance.Message(MessageHud.MessageType.Center, "$msg_cantdrop");
                    return false;
                }
                if (inventory == null) inventory = __instance.GetInventory();
                // An amount of zero, negative or over the stack means the whole stack.
                if (amount <= 0 || amount > item.m_stack) amount = item.m_stack;
                if (!inventory.RemoveItem(item, amount)) return false;
                // Yaw turned 180 degrees so the feast faces the player.
                Quaternion rot = Quaternion.Euler(0f, __instance.transform.rotation.eulerAngles.y + 180f, 0f);
                // Each portion returns Cost servings: 3 portions at Cost 2 give 6, set out as a 5
                // and a 1 for a five-serving feast.
                SetOut(info, amount * Cost(), point, rot);
                __result = true;
                return false;
            }
        }

        // Other code drops items with ItemDrop.DropItem instead.
        [HarmonyPatch(typeof(ItemDrop), "DropItem")]
        private static class ItemDrop_DropItem_Patch
        {
            private static bool Prefix(ItemDrop.ItemData item, int amount, Vector3 position, Quaternion rotation, ref ItemDrop __result)
            {
                // Only portions are handled when DropAsFeast is on; every other item drops as
                // usual.
                FeastInfo info = InfoOf(item);
                if (info == null || !_dropAsFeast.Value) return true;
                if (amount <= 0 || amount > item.m_stack) amount = item.m_stack;
                Vector3 point;
                // With no ground under the position the feast is still placed there, unlike the
                // player's own drop.
                if (!Ground(position, out point)) point = position;
                SetOut(info, amount * Cost(), point, Quaternion.Euler(0f, rotation.eulerAngles.y, 0f));
                // Callers get no ItemDrop back, since the portions become feast pieces.
                __result = null;
                return false;
            }
        }

        // -----------------------------------------------------------------
        // Taking a started feast up
        // -----------------------------------------------------------------
        [HarmonyPatch(typeof(Player), "RemovePiece")]
        private static class Player_RemovePiece_Patch
        {
            private static void Prefix() { _removing = true; }
            /// <summary>
            /// The finalizer also runs when RemovePiece throws and passes the exception on, so the
            /// flag never stays set.
            /// </summary>
            private static Exception Finalizer(Exception __exception) { _removing = false; return __exception; }
        }

        [HarmonyPatch(typeof(WearNTear), "Remove")]
        private static class WearNTear_Remove_Patch
        {
            private static void Prefix(WearNTear __instance)
            {
                // Only a piece taken up by the player, not any other removal.
                if (!_removing || !_leftovers.Value) return;
                Feast feast = __instance.GetComponent<Feast>();
                Player player = Player.m_localPlayer;
                if (feast == null || player == null) return;
                FeastInfo info = InfoOf(feast);
                if (info == null) return;
                int left = PortionsLeft(feast);
                // A full feast or an empty one gives nothing here; only a started feast returns
                // leftovers.
                if (left <= 0 || left >= feast.m_eatStacks) return;
                // Integer division: 5 left at Cost 2 gives 2 portions and the odd serving is lost;
                // 1 left gives none. Portions with no room are dropped.
                int given = (left / Cost()) > 0 ? Give(player, info, left / Cost()) : 0;
                if (given > 0)
                    player.Message(MessageHud.MessageType.TopLeft, "$msg_added " + info.Shared.m_name, given, info.Shared.m_icons[0]);
            }
        }

        /// <summary>
        /// Time.time of the last refusal message; KeptOut shows it at most once per second.
        /// </summary>
        private static float _keepOutMessage;

        // A portion stays with its owner: in ordinary storage it would vanish
        // on the next save for anyone without the mod, so every putting away
        // is refused and said out loud.
        private static bool KeptOut(Inventory inv, ItemDrop.ItemData item)
        {
            // Returns true only for a portion going into a recorded container that still exists
            // and is not a tombstone; player inventories are never recorded, so they always
            // accept.
            if (!_keepOut.Value || inv == null || InfoOf(item) == null) return false;
            Container c;
            if (!_containers.TryGetValue(inv, out c)) return false;
            // A destroyed container's record is removed here when it is next looked up.
            if (c == null) { _containers.Remove(inv); return false; }
            if (c.GetComponent<TombStone>() != null) return false;
            if (Player.m_localPlayer != null && Time.time - _keepOutMessage > 1f)
            {
                _keepOutMessage = Time.time;
                Player.m_localPlayer.Message(MessageHud.MessageType.Center,
                    T("Feast portions stay with you: players without the mod would lose them in a chest",
                      "Кусочки пира не кладутся в сундуки: у игроков без мода они бы пропали"));
            }
            return true;
        }
    }
}
