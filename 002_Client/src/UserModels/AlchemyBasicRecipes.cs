/*
 * Builds the display list of alchemy recipes from the client item catalog. Each recipe from
 * AlchemyRules.All that AlchemyRules.IsKnown accepts for the learned list is resolved to its
 * output item and its material items. The recipe is dropped if any of those items cannot be found.
 * The survivors become AlchemyRecipeView objects with Spanish stat and duration text, a colour and
 * a short effect name.
 */
using Library;
using Library.SystemModels;
namespace Client.UserModels;
public static class AlchemyBasicRecipes
{
 public const int MeadowleafPerElixir=3;
 public const long GoldPerElixir=10_000;
 public static AlchemyRecipeView[]Create(IEnumerable<string>?learned=null)
 {
  // With no catalog loaded, nothing can be resolved, so the result is an empty array rather than
  // null.
  var catalog=Globals.ItemInfoList?.Binding;if(catalog==null)return Array.Empty<AlchemyRecipeView>();
  return AlchemyRules.All.Where(r=>AlchemyRules.IsKnown(r,learned))
   .Select(recipe=>{
    var output=AlchemyRules.Output(recipe,catalog);if(output==null)return null;
    var ingredients=recipe.Materials.Select(m=>{var item=AlchemyRules.Material(m,catalog);return item==null?null:new AlchemyIngredient(item.Index,item.ItemName,item.Image,m.Amount);}).ToArray();
    // A recipe missing even one material item is left out entirely, so the view never shows a
    // partial ingredient list.
    if(ingredients.Any(m=>m==null))return null;
    // AC and MR are shown as a Min–Max range. Any stat not listed falls to the SC text.
    var stat=recipe.Stat switch
    {
     Stat.ExperienceRate=>$"+{output.Stats[recipe.Stat]}% experiencia",Stat.DropRate=>$"+{output.Stats[recipe.Stat]}% Drop Rate",
     Stat.Health=>$"+{output.Stats[recipe.Stat]} HP máximos",Stat.MaxAC=>$"AC +{output.Stats[Stat.MinAC]}–{output.Stats[Stat.MaxAC]}",Stat.MaxMR=>$"MR +{output.Stats[Stat.MinMR]}–{output.Stats[Stat.MaxMR]}",
     Stat.MaxDC=>$"+{output.Stats[recipe.Stat]} DC",Stat.MaxMC=>$"+{output.Stats[recipe.Stat]} MC",_=>$"+{output.Stats[recipe.Stat]} SC"
    };
    // A null Id is treated as "", which falls to the Destruction colour.
    var colour=(recipe.Id??"")switch{"experience"=>AlchemyColour.Experience,"protection"=>AlchemyColour.Protection,"nature"=>AlchemyColour.Nature,"spirit"=>AlchemyColour.Spirit,"warding"=>AlchemyColour.Warding,"fortune"=>AlchemyColour.Fortune,"life"=>AlchemyColour.Life,_=>AlchemyColour.Destruction};
    // The name is stripped of its elixir prefix, so "Elixir Of Fortune" becomes "Fortune". The
    // life recipe always uses "Life".
    var effectName=recipe.Id=="life"?"Life":output.ItemName.Replace("Elixir Of ","").Replace("Elixir of ","");
    // The duration stat is divided by 60, so 1800 is shown as "30 minutos".
    return new AlchemyRecipeView(recipe.Id,output.ItemName,effectName,stat,$"{output.Stats[Stat.Duration]/60} minutos",output.Image,colour,recipe.Advanced,false,ingredients!,recipe.Gold,output.Index);
   }).Where(r=>r!=null).ToArray()!;
 }
}
