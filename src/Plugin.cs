/*
 * Risk of Rain 2 plugin that keeps only those crafting recipes producing the item named by Zoea
 * that use an item from a configurable list, and can add a recipe that restores ExtraLifeVoid from
 * ExtraLifeVoidConsumed plus ShinyPearl. A Harmony prefix filters the defs handed to
 * CraftableCatalog.SetCraftableDefs, appends the optional larva def and mirrors the result into
 * ContentManager. Recipes can still reach the catalog's live tables afterwards, so Scrub.Live
 * prunes them again on game load and each time the main menu starts. A prefix and postfix pair
 * lifts canRemove on the consumed item around option generation, carrying the old value through
 * Harmony's __state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using RoR2.ContentManagement;
using RoR2.UI.MainMenu;
using UnityEngine;

namespace PeriaptCompatibility
{
    [BepInPlugin("evrotor.periaptbossfix", "Corruption Periapt Compatibility", "1.3.1")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Internal item name matched against pickup.name in SetDefsPatch and looked up in
        /// ItemCatalog by Scrub.
        /// </summary>
        internal const string Zoea = "VoidMegaCrabItem";
        internal static ConfigEntry<string> AllowedItems;
        internal static ConfigEntry<bool> RestoreLarva;
        internal static ManualLogSource Log;

        private void Awake()
        {
            Log = Logger;
            // The default entry is BeetleGand's internal name, BeetleGland; Allowed() rereads this
            // value on every call rather than caching it.
            AllowedItems = Config.Bind("General", "Items allowed to craft into Zoea", "BeetleGland",
                "Comma-separated internal item names. A recipe that makes Newly Hatched Zoea is only " +
                "kept if it uses one of these (default: Queen's Gland).");
            RestoreLarva = Config.Bind("General", "Restore Pluripotent Larva with Irradiant Pearl", true,
                "Adds a Wandering CHEF recipe: a consumed Pluripotent Larva + Irradiant Pearl = Pluripotent Larva.");

            // Applies every [HarmonyPatch] class in this assembly, which here is SetDefsPatch,
            // MainMenuPatch and LarvaOptionPatch.
            new Harmony("evrotor.periaptcompatibility").PatchAll(typeof(Plugin).Assembly);
            RoR2Application.onLoad += () => Scrub.Live("game load");
        }

        /// <summary>
        /// Splits on commas, trims, and drops blank parts, so " BeetleGland, ,Foo" gives
        /// {BeetleGland, Foo}; duplicates collapse, and matching is case-sensitive.
        /// </summary>
        internal static HashSet<string> Allowed() =>
            new HashSet<string>(AllowedItems.Value.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0));

        // Whether this recipe is a legitimate way to make a Zoea, judged on
        // its ingredients: it must take one of the allowed items.
        internal static bool RecipeAllowed(Recipe r, HashSet<string> allowed)
        {
            // A null recipe or ingredient array counts as allowed, so such recipes are kept rather
            // than removed.
            if (r == null || r.ingredients == null) return true;
            foreach (RecipeIngredient ing in r.ingredients)
                if (ing != null && ing.pickup && allowed.Contains(ing.pickup.name))
                    return true;
            // Reached when no ingredient matches, including an empty ingredient array, so that
            // recipe is filtered out.
            return false;
        }
    }

    // ---------------------------------------------------------------
    // Stops craft recipes into Zoea that don't use an allowed item, and
    // adds the Pluripotent Larva recipe when it is enabled.
    // ---------------------------------------------------------------
    [HarmonyPatch(typeof(CraftableCatalog), "SetCraftableDefs")]
    static class SetDefsPatch
    {
        /// <summary>
        /// Taking the array by ref lets the prefix swap in a new array that the original method
        /// then receives.
        /// </summary>
        static void Prefix(ref CraftableDef[] newCraftableDefs)
        {
            if (newCraftableDefs == null) return;
            // Any exception is logged and swallowed, and the original method runs with whatever
            // array newCraftableDefs holds at that point.
            try
            {
                HashSet<string> allowed = Plugin.Allowed();
                List<CraftableDef> keep = new List<CraftableDef>(newCraftableDefs.Length);
                int removed = 0;
                foreach (CraftableDef c in newCraftableDefs)
                {
                    // Null defs, defs without recipes or a pickup, and defs for any other result
                    // pass through unchanged.
                    if (!c || c.recipes == null || !c.pickup || c.pickup.name != Plugin.Zoea)
                    {
                        keep.Add(c);
                        continue;
                    }
                    // Example: a Zoea def with three recipes, one using BeetleGland, keeps one
                    // recipe and adds two to removed.
                    Recipe[] ok = c.recipes.Where(r => Plugin.RecipeAllowed(r, allowed)).ToArray();
                    removed += c.recipes.Length - ok.Length;
                    if (ok.Length == 0) continue; // no allowed craft left: drop the entry
                    c.recipes = ok;
                    keep.Add(c);
                }
                if (removed > 0)
                    Plugin.Log.LogInfo($"Removed {removed} recipe(s) that crafted Newly Hatched Zoea from something other than Queen's Gland.");

                // Get returns null when the option is off or items are missing; the Contains check
                // stops the cached def from being added twice on a repeated call.
                CraftableDef larva = LarvaRecipe.Get();
                if (larva && !keep.Contains(larva)) keep.Add(larva);

                // Keep ContentManager's copy of the defs in step with the filtered list.
                if (removed > 0 || larva)
                {
                    // The array is replaced only when something changed, and the same array is
                    // written into ContentManager's private static _craftableDefs; if that field
                    // isn't found, the write is skipped.
                    newCraftableDefs = keep.ToArray();
                    FieldInfo craftableDefsField = AccessTools.Field(typeof(ContentManager), "_craftableDefs");
                    if (craftableDefsField != null) craftableDefsField.SetValue(null, newCraftableDefs);
                }
            }
            catch (Exception e) { Plugin.Log.LogError(e); }
        }
    }

    // ---------------------------------------------------------------
    // Prunes late-added Zoea recipes again when the main menu opens.
    // ---------------------------------------------------------------
    [HarmonyPatch(typeof(MainMenuController), "Start")]
    static class MainMenuPatch
    {
        /// <summary>
        /// Runs after Start each time a main menu controller starts, so pruning repeats on every
        /// visit.
        /// </summary>
        static void Postfix() => Scrub.Live("main menu");
    }

    // ---------------------------------------------------------------
    // Builds the recipe: consumed Pluripotent Larva + Irradiant Pearl =
    // Pluripotent Larva.
    // ---------------------------------------------------------------
    static class LarvaRecipe
    {
        /// <summary>
        /// Cached instance, built once and returned on later calls while the option stays on.
        /// </summary>
        static CraftableDef def;

        internal static CraftableDef Get()
        {
            // When the option is off, null is returned even if a def was already cached.
            if (!Plugin.RestoreLarva.Value) return null;
            if (def) return def;

            ItemDef larva = ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex("ExtraLifeVoid"));
            ItemDef consumed = ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex("ExtraLifeVoidConsumed"));
            ItemDef pearl = ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex("ShinyPearl"));
            // If any item is missing, def stays unset, so the next call tries the lookup again.
            if (!larva || !consumed || !pearl)
            {
                Plugin.Log.LogWarning("Couldn't find the items for the Pluripotent Larva recipe.");
                return null;
            }

            // One recipe of two ingredients that drops one result.
            def = ScriptableObject.CreateInstance<CraftableDef>();
            def.name = "evrotorRestoreLarva";
            def.pickup = larva;
            Recipe r = new Recipe();
            r.amountToDrop = 1;
            RecipeIngredient a = new RecipeIngredient();
            a.pickup = consumed;
            RecipeIngredient b = new RecipeIngredient();
            b.pickup = pearl;
            r.ingredients = new[] { a, b };
            def.recipes = new[] { r };
            Plugin.Log.LogInfo("Added recipe: consumed Pluripotent Larva + Irradiant Pearl = Pluripotent Larva.");
            return def;
        }
    }

    // ---------------------------------------------------------------
    // Marks the consumed Pluripotent Larva as removable while crafting
    // options are generated, and restores the flag afterwards.
    // ---------------------------------------------------------------
    [HarmonyPatch(typeof(CraftingController), "GetGeneratedOptionsFromInteractor")]
    static class LarvaOptionPatch
    {
        static void Prefix(out bool __state)
        {
            // Defaults to true so the postfix has a value even when the prefix exits early.
            __state = true;
            try
            {
                if (!Plugin.RestoreLarva.Value) return;
                ItemDef consumed = ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex("ExtraLifeVoidConsumed"));
                if (!consumed) return;
                // The original flag is saved in __state for the postfix, and canRemove is forced
                // true only while the original method runs.
                __state = consumed.canRemove;
                consumed.canRemove = true;
            }
            catch (Exception e) { Plugin.Log.LogError(e); }
        }

        static void Postfix(bool __state)
        {
            try
            {
                if (!Plugin.RestoreLarva.Value) return;
                ItemDef consumed = ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex("ExtraLifeVoidConsumed"));
                // Writes back the value saved by the prefix; if the item can't be found, nothing
                // is restored.
                if (consumed) consumed.canRemove = __state;
            }
            catch (Exception e) { Plugin.Log.LogError(e); }
        }
    }

    // ---------------------------------------------------------------
    // Removes Zoea recipes that don't use an allowed item from the live
    // catalog tables, for recipes added after the catalog was built.
    // ---------------------------------------------------------------
    internal static class Scrub
    {
        /// <summary>
        /// Reflection handles to private static tables of CraftableCatalog; failures while reading
        /// them are caught and logged in Live.
        /// </summary>
        static readonly FieldInfo allRecipesF = AccessTools.Field(typeof(CraftableCatalog), "allRecipes");
        static readonly FieldInfo byResultF = AccessTools.Field(typeof(CraftableCatalog), "resultToRecipeSearchTable");
        static readonly FieldInfo byIngredientF = AccessTools.Field(typeof(CraftableCatalog), "pickupToIngredientSearchTable");

        internal static void Live(string when)
        {
            try
            {
                ItemIndex itemId = ItemCatalog.FindItemIndex(Plugin.Zoea);
                // Without a Zoea item in the catalog there is nothing to prune.
                if (itemId == ItemIndex.None) return;
                PickupIndex pickup = PickupCatalog.FindPickupIndex(itemId);
                HashSet<string> allowed = Plugin.Allowed();
                // Matches only RecipeEntry objects whose result is the Zoea pickup and whose
                // recipe fails RecipeAllowed.
                Func<object, bool> bad = entry =>
                    entry is CraftableCatalog.RecipeEntry r && r.result == pickup
                    && !Plugin.RecipeAllowed(r.recipe, allowed);

                // Only removals from allRecipes are counted for the log; removals from the two
                // lookup tables are not counted.
                int removed = Prune(allRecipesF.GetValue(null) as System.Collections.IList, bad);
                PruneTable(byResultF.GetValue(null) as System.Collections.IDictionary, bad);
                PruneTable(byIngredientF.GetValue(null) as System.Collections.IDictionary, bad);

                if (removed > 0)
                    Plugin.Log.LogInfo($"Removed {removed} late-added Newly Hatched Zoea recipe(s) at {when}.");
            }
            catch (Exception e) { Plugin.Log.LogError(e); }
        }

        static int Prune(System.Collections.IList list, Func<object, bool> bad)
        {
            // A null table, or a value that isn't an IList, prunes nothing and returns 0.
            if (list == null) return 0;
            int n = 0;
            // Walking backwards keeps unvisited indexes stable: removing index 1 from [a,b,c]
            // leaves a at index 0, still to be checked.
            for (int i = list.Count - 1; i >= 0; i--)
                if (bad(list[i])) { list.RemoveAt(i); n++; }
            return n;
        }

        static void PruneTable(System.Collections.IDictionary table, Func<object, bool> bad)
        {
            if (table == null) return;
            // Values are copied to a list before pruning; each value list is pruned in place, and
            // keys whose lists become empty stay in the table.
            foreach (object vals in table.Values.Cast<object>().ToList())
                Prune(vals as System.Collections.IList, bad);
        }
    }
}
