/*
 * Tests the plug-in against the stub catalogs and loader. The static constructor registers the
 * items and runs Awake once, as the host does. Each test then sets the config values it needs and
 * drives the same steps: content loading, onLoad, the main menu's Start and the crafting station.
 * It then inspects the catalog's three tables or ContentManager's defs. Config, catalogs and hooks
 * are static and shared, so each test first rebuilds the catalog with FinishLoading and puts back
 * anything it changes beyond its own settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using PeriaptCompatibility;
using RoR2;
using RoR2.ContentManagement;
using RoR2.UI.MainMenu;
using Xunit;

// One class, since the patches and the catalogs are static.
public class PluginTests
{
    /// <summary>
    /// ExtraLifeVoidConsumed is the only item that cannot be removed, as in the example host.
    /// </summary>
    static readonly ItemDef[] items = new[] { "BeetleGland", "VoidMegaCrabItem", "ExtraLifeVoid", "ExtraLifeVoidConsumed", "ShinyPearl", "Hoof", "Syringe" }
        .Select(n => new ItemDef { name = n, canRemove = n != "ExtraLifeVoidConsumed" }).ToArray();

    // Loads the plug-in once, as the host does.
    static PluginTests()
    {
        ItemCatalog.SetItemDefs(items);
        typeof(Plugin).GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new Plugin(), null);
    }

    static ItemDef Get(string name) => ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex(name));
    static PickupIndex Pickup(string name) => PickupCatalog.FindPickupIndex(ItemCatalog.FindItemIndex(name));
    static Recipe Recipe(params string[] names) =>
        new Recipe { ingredients = names.Select(n => new RecipeIngredient { pickup = Get(n) }).ToArray() };
    static CraftableDef Def(string result, params Recipe[] recipes) => new CraftableDef { pickup = Get(result), recipes = recipes };
    /// <summary>
    /// An entry appears once for each table that holds it, so a recipe with one ingredient shows up
    /// three times: in allRecipes, under its result and under that ingredient.
    /// </summary>
    static IEnumerable<CraftableCatalog.RecipeEntry> AllTables() => CraftableCatalog.allRecipes
        .Concat(CraftableCatalog.resultToRecipeSearchTable.Values.SelectMany(l => l))
        .Concat(CraftableCatalog.pickupToIngredientSearchTable.Values.SelectMany(l => l));

    [Fact]
    public void CatalogKeepsOnlyAllowedZoeaRecipes()
    {
        Plugin.AllowedItems.Value = "BeetleGland";
        Recipe good = Recipe("BeetleGland", "Hoof");
        // With only BeetleGland allowed, good keeps Hoof beside BeetleGland, so one allowed
        // ingredient is expected to be enough; Hoof + Syringe and Syringe alone have none.
        CraftableDef zoea = Def(Plugin.Zoea, good, Recipe("Hoof", "Syringe")), none = Def(Plugin.Zoea, Recipe("Syringe"));
        CraftableDef hoof = Def("Hoof", Recipe("Syringe"));
        ContentManager.FinishLoading(new[] { zoea, none, hoof });
        Assert.Equal(new[] { good }, zoea.recipes);
        // A Zoea def left with no recipes is expected to drop out of ContentManager's defs, while
        // the Hoof def, which is not Zoea, stays untouched.
        Assert.DoesNotContain(none, ContentManager.craftableDefs);
        Assert.Contains(hoof, ContentManager.craftableDefs);
        // The catalog is expected to be built from the pruned defs, recipe for recipe and in the
        // same order.
        Assert.Equal(ContentManager.craftableDefs.SelectMany(d => d.recipes), CraftableCatalog.allRecipes.Select(e => e.recipe));
    }

    [Fact]
    public void RestoreRecipeIsAddedOnceAndOnlyWhenOn()
    {
        Plugin.RestoreLarva.Value = true;
        ContentManager.FinishLoading(new[] { Def("Hoof", Recipe("Syringe")) });
        // Building the catalog a second time from the same defs must still leave a single restore
        // recipe.
        CraftableCatalog.SetCraftableDefs(ContentManager.craftableDefs);
        Recipe restore = Assert.Single(CraftableCatalog.allRecipes, e => e.result == Pickup("ExtraLifeVoid")).recipe;
        // The restore recipe turns ExtraLifeVoidConsumed + ShinyPearl into ExtraLifeVoid.
        Assert.Equal(new[] { Get("ExtraLifeVoidConsumed"), Get("ShinyPearl") }, restore.ingredients.Select(i => i.pickup));

        Plugin.RestoreLarva.Value = false;
        ContentManager.FinishLoading(new[] { Def("Hoof", Recipe("Syringe")) });
        // With the option off, only Hoof's Syringe recipe is left.
        Assert.Single(CraftableCatalog.allRecipes);
        // Put back because the config entry is static and other tests expect the option on.
        Plugin.RestoreLarva.Value = true;
    }

    [Fact]
    public void StationOffersRestoreForConsumedLarva()
    {
        Plugin.RestoreLarva.Value = true;
        ContentManager.FinishLoading(new[] { Def("Hoof", Recipe("Syringe")) });
        List<CraftableCatalog.RecipeEntry> options = new CraftingController()
            .GetGeneratedOptionsFromInteractor(new[] { Get("ExtraLifeVoidConsumed"), Get("ShinyPearl") });
        // The stub station rejects any ingredient whose canRemove is false, yet the restore recipe
        // is offered; the next assert then requires the flag to read false again after the call.
        Assert.Equal(Pickup("ExtraLifeVoid"), Assert.Single(options).result);
        Assert.False(Get("ExtraLifeVoidConsumed").canRemove);
    }

    [Fact]
    public void LateZoeaRecipesArePrunedAtLoadAndMainMenu()
    {
        Plugin.AllowedItems.Value = "BeetleGland";
        // Loading no defs empties the catalog, so only the three recipes added below are in it.
        ContentManager.FinishLoading(new CraftableDef[0]);
        Recipe good = Recipe("BeetleGland"), bad = Recipe("Syringe"), later = Recipe("Hoof");
        CraftableCatalog.AddRecipe(Get(Plugin.Zoea), good);
        CraftableCatalog.AddRecipe(Get(Plugin.Zoea), bad);
        // bad was added after loading, so it is pruned at onLoad; later comes after onLoad and is
        // pruned only when the menu starts.
        RoR2Application.onLoad();
        Assert.DoesNotContain(AllTables(), e => e.recipe == bad);
        CraftableCatalog.AddRecipe(Get(Plugin.Zoea), later);
        new MainMenuController().Start();
        Assert.DoesNotContain(AllTables(), e => e.recipe == later);
        // good has one ingredient, so 3 means it survived in all three tables and was not added
        // twice.
        Assert.Equal(3, AllTables().Count(e => e.recipe == good));
    }

    [Fact]
    public void AllowedTrimsAndSkipsBlankNames()
    {
        Plugin.AllowedItems.Value = " BeetleGland, ,Foo ";
        // Names are trimmed and blanks are skipped; Foo is kept even though no such item exists.
        Assert.Equal(new HashSet<string> { "BeetleGland", "Foo" }, Plugin.Allowed());
        Plugin.AllowedItems.Value = "";
        Assert.Empty(Plugin.Allowed());
    }

    [Fact]
    public void RecipeAllowedKeepsNullsButNotEmptyRecipes()
    {
        HashSet<string> allowed = new HashSet<string> { "BeetleGland" };
        Assert.True(Plugin.RecipeAllowed(null, allowed));
        // A null recipe and a recipe with no ingredient array are expected to pass, while an empty
        // array fails.
        Assert.True(Plugin.RecipeAllowed(new Recipe(), allowed));
        Assert.False(Plugin.RecipeAllowed(new Recipe { ingredients = new RecipeIngredient[0] }, allowed));
        Recipe withNull = Recipe("BeetleGland");
        // A null ingredient is skipped instead of failing the recipe, so BeetleGland alone decides
        // the result.
        withNull.ingredients = new[] { null, withNull.ingredients[0] };
        Assert.True(Plugin.RecipeAllowed(withNull, allowed));
    }

    [Fact]
    public void LarvaRecipeWithoutItsItemsWarns()
    {
        TextWriter console = Console.Out;
        StringWriter log = new StringWriter();
        Console.SetOut(log);
        // With no items registered, LarvaRecipe cannot resolve its ingredients; clearing its
        // static def field makes Get look them up again instead of returning a cached value.
        ItemCatalog.SetItemDefs(new ItemDef[0]);
        typeof(LarvaRecipe).GetField("def", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        Assert.Null(LarvaRecipe.Get());
        ItemCatalog.SetItemDefs(items);
        // Items and console output are put back before the last assert so that the later tests run
        // with the full catalog.
        Console.SetOut(console);
        // ManualLogSource writes "[Warning: source] message" to the console, which is captured
        // here.
        Assert.Contains("[Warning", log.ToString());
    }
}
