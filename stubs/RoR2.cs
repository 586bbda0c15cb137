// Stand-in for the game's RoR2 assembly: its item, pickup and crafting catalogs, content loading and
// the hooks the plug-in patches. The game itself is not rebuilt.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace RoR2
{
    public enum ItemIndex
    {
        None = -1
    }

    public class ItemDef : UnityEngine.ScriptableObject
    {
        public bool canRemove = true;
    }

    public static class ItemCatalog
    {
        static ItemDef[] itemDefs = new ItemDef[0];

        // The game's load step: an item's index is its place in this array.
        public static void SetItemDefs(ItemDef[] newItemDefs) => itemDefs = newItemDefs;

        public static ItemIndex FindItemIndex(string name) => (ItemIndex)Array.FindIndex(itemDefs, d => d.name == name);

        public static ItemDef GetItemDef(ItemIndex itemIndex) =>
            (uint)itemIndex < itemDefs.Length ? itemDefs[(int)itemIndex] : null;
    }

    public record struct PickupIndex(int value);

    public static class PickupCatalog
    {
        /// <summary>
        /// This stub gives a pickup index equal to the item index number, so an unknown item gives
        /// -1, while the game looks the pickup index up in its own item-to-pickup table.
        /// </summary>
        public static PickupIndex FindPickupIndex(ItemIndex itemIndex) => new PickupIndex((int)itemIndex);
    }

    public class RecipeIngredient
    {
        public UnityEngine.Object pickup;
    }

    public class Recipe
    {
        public RecipeIngredient[] ingredients;
        public int amountToDrop;
    }

    public class CraftableDef : UnityEngine.ScriptableObject
    {
        public UnityEngine.Object pickup;
        public Recipe[] recipes;
    }

    public static class CraftableCatalog
    {
        public class RecipeEntry
        {
            public PickupIndex result;
            public Recipe recipe;
        }

        public static List<RecipeEntry> allRecipes = new List<RecipeEntry>();
        public static Dictionary<PickupIndex, List<RecipeEntry>> resultToRecipeSearchTable = new Dictionary<PickupIndex, List<RecipeEntry>>();
        public static Dictionary<PickupIndex, List<RecipeEntry>> pickupToIngredientSearchTable = new Dictionary<PickupIndex, List<RecipeEntry>>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetCraftableDefs(CraftableDef[] newCraftableDefs)
        {
            allRecipes.Clear();
            resultToRecipeSearchTable.Clear();
            pickupToIngredientSearchTable.Clear();
            foreach (CraftableDef def in newCraftableDefs)
                if (def && def.recipes != null)
                    foreach (Recipe recipe in def.recipes)
                        AddRecipe(def.pickup, recipe);
        }

        // How other mods add a recipe after the catalog is built.
        public static void AddRecipe(UnityEngine.Object result, Recipe recipe)
        {
            RecipeEntry entry = new RecipeEntry { result = Find(result), recipe = recipe };
            allRecipes.Add(entry);
            Add(resultToRecipeSearchTable, entry.result, entry);
            foreach (RecipeIngredient ing in recipe?.ingredients ?? new RecipeIngredient[0])
                if (ing != null) Add(pickupToIngredientSearchTable, Find(ing.pickup), entry);
        }

        static PickupIndex Find(UnityEngine.Object pickup) =>
            PickupCatalog.FindPickupIndex(ItemCatalog.FindItemIndex(pickup?.name));

        static void Add(Dictionary<PickupIndex, List<RecipeEntry>> table, PickupIndex key, RecipeEntry entry) =>
            (CollectionsMarshal.GetValueRefOrAddDefault(table, key, out _) ??= new List<RecipeEntry>()).Add(entry);
    }

    public static class RoR2Application
    {
        // The host invokes this when loading is done.
        public static Action onLoad;
    }

    public class CraftingController
    {
        // Offers each recipe whose every ingredient the interactor holds and may give up.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<CraftableCatalog.RecipeEntry> GetGeneratedOptionsFromInteractor(ItemDef[] interactorItems) =>
            CraftableCatalog.allRecipes.Where(e => e.recipe.ingredients.All(
                i => i.pickup is ItemDef d && d.canRemove && interactorItems.Contains(d))).ToList();
    }
}

namespace RoR2.ContentManagement
{
    public static class ContentManager
    {
        static CraftableDef[] _craftableDefs = new CraftableDef[0];

        public static CraftableDef[] craftableDefs => _craftableDefs;

        // The end of content loading.
        public static void FinishLoading(CraftableDef[] craftableDefs)
        {
            _craftableDefs = craftableDefs;
            CraftableCatalog.SetCraftableDefs(craftableDefs);
        }
    }
}

namespace RoR2.UI.MainMenu
{
    public class MainMenuController
    {
        /// <summary>
        /// Start has an empty body in this stub, unlike the game's main menu controller, which sets
        /// up the main menu when it starts.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
        }
    }
}
