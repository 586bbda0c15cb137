// Does the host's part: the game's items, BepInEx loading the plug-in, content loading and the menu.
using System;
using System.Linq;
using System.Reflection;
using PeriaptCompatibility;
using RoR2;
using RoR2.ContentManagement;
using RoR2.UI.MainMenu;

// Runs the host's start-up in the game's order and prints what the plug-in left behind. Items are
// registered first so that Get and Recipe can resolve names. The plug-in's Awake runs next, then
// content loading with a Zoea def holding two recipes and a Hoof def, then onLoad. A late Syringe
// recipe for Zoea is added just before the main menu starts. The output lists the catalog's
// recipes, the defs ContentManager kept, and the crafting options for one holder.
static ItemDef Item(string name, bool canRemove = true) => new ItemDef { name = name, canRemove = canRemove };
static ItemDef Get(string name) => ItemCatalog.GetItemDef(ItemCatalog.FindItemIndex(name));
static Recipe Recipe(params string[] items) =>
    new Recipe { ingredients = items.Select(n => new RecipeIngredient { pickup = Get(n) }).ToArray() };
static void Print(CraftableCatalog.RecipeEntry e) => Console.WriteLine(
    $"  {string.Join(" + ", e.recipe.ingredients.Select(i => i.pickup.name))} = {ItemCatalog.GetItemDef((ItemIndex)e.result.value).name}");

ItemCatalog.SetItemDefs(new[]
{
    Item("BeetleGland"), Item("VoidMegaCrabItem"), Item("ExtraLifeVoid"), Item("ExtraLifeVoidConsumed", false),
    Item("ShinyPearl"), Item("Hoof"), Item("Syringe")
});
ItemDef zoea = Get("VoidMegaCrabItem");

// Awake is a non-public instance method, so it is reached by reflection; constructing the Plugin
// first lets the base class read its BepInPlugin attribute for the log name and config path.
typeof(Plugin).GetMethod("Awake", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new Plugin(), null);

ContentManager.FinishLoading(new[]
{
    new CraftableDef { name = "Zoea", pickup = zoea, recipes = new[] { Recipe("BeetleGland", "Hoof"), Recipe("Hoof", "Syringe") } },
    new CraftableDef { name = "Hoof", pickup = Get("Hoof"), recipes = new[] { Recipe("Syringe") } }
});
RoR2Application.onLoad?.Invoke();

Console.WriteLine("Another mod adds Syringe = VoidMegaCrabItem; the main menu opens.");
// Added after onLoad has run, so of the later steps only the main menu's Start comes after it.
CraftableCatalog.AddRecipe(zoea, Recipe("Syringe"));
new MainMenuController().Start();

Console.WriteLine("Recipes in the catalog:");
foreach (CraftableCatalog.RecipeEntry e in CraftableCatalog.allRecipes)
    Print(e);
Console.WriteLine("ContentManager's defs: " + string.Join(", ", ContentManager.craftableDefs.Select(d => d.name)));

ItemDef[] held = { Get("ExtraLifeVoidConsumed"), Get("ShinyPearl"), Get("Hoof") };
Console.WriteLine("Crafting options for ExtraLifeVoidConsumed, ShinyPearl, Hoof:");
foreach (CraftableCatalog.RecipeEntry e in new CraftingController().GetGeneratedOptionsFromInteractor(held))
    Print(e);
Console.WriteLine("ExtraLifeVoidConsumed can be removed afterwards: " + held[0].canRemove);
