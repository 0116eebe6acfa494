using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
namespace ValraVik.Character;

public static class CatSlots
{
    public static readonly string[] Parts = { "body","head","ears","eyes","mouth","tail","paws","pattern" };
    public static readonly string[] Cosmetics = { "hat","face","neck","outfit" };
    public static readonly string[] Channels = { "fur","belly","pattern","eye","innerEar" };
    public static readonly string[] Sockets = { "root","hips","legL","legR","tail1","tail2","tail3","chest","armL","handL","armR","handR","prop","neck","head","earL","earR","eyes","mouth","face","hat" };
    public static readonly string[] PropStates = { "", "wateringCan", "hoe", "seedBag", "basket", "crop", "sickle", "axe", "pickaxe", "log", "stone", "hammer" };
    public static readonly string[] EyeStates = { "open","closed","happy","angry","dizzy","scared" };
    public static readonly string[] MouthStates = { "neutral","open","smile","frown","scared" };
    /// <summary>
    /// The default arm sends every unlisted name, unknown ones included, to "head", so BonePath
    /// always ends at root.
    /// </summary>
    public static string Parent(string bone) => bone switch { "root" => null, "hips" => "root", "chest" or "tail1" or "legL" or "legR" => "hips", "tail2" => "tail1", "tail3" => "tail2", "armL" or "armR" or "neck" or "head" => "chest", "handL" => "armL", "handR" => "armR", "prop" => "handR", _ => "head" };
    /// <summary>
    /// Builds the nested path by walking parents, with each bone under its own "_rest" node, e.g.
    /// "chest" gives "hips_rest/hips/chest_rest/chest". Bones whose parent is root get no prefix,
    /// and root itself gives an empty path.
    /// </summary>
    public static string BonePath(string bone) => bone == "root" ? "" : (Parent(bone) == "root" ? "" : BonePath(Parent(bone)) + "/") + bone + "_rest/" + bone;
}

[Serializable]
public sealed class CatAppearance
{
    public string Name { get; set; } = "Rallefen";
    public string SkinSet { get; set; }
    public Dictionary<string, string> Parts { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> Colors { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, string> Cosmetics { get; set; } = new(StringComparer.Ordinal);
    public static CatAppearance Default() => new()
    {
        Parts = new(){["body"]="standard",["head"]="round",["ears"]="pointy",["eyes"]="big",["mouth"]="smile",["tail"]="curl",["paws"]="standard",["pattern"]="none"},
        Colors = new(){["fur"]="teal",["belly"]="cream",["pattern"]="brown",["eye"]="green",["innerEar"]="pink"},
        Cosmetics = new(){["hat"]="none",["face"]="none",["neck"]="none",["outfit"]="none"}
    };
    public CatAppearance Clone() => new() { Name=Name, SkinSet=SkinSet, Parts=new(Parts,StringComparer.Ordinal), Colors=new(Colors,StringComparer.Ordinal), Cosmetics=new(Cosmetics,StringComparer.Ordinal) };
}
public sealed class CatRandomInput { public int Seed { get; set; } public bool FinishedArtOnly { get; set; } public bool IncludeCosmetics { get; set; } public bool IncludeSkinSets { get; set; } }
public static class CatAppearanceIO
{
    public static string ToJson(CatAppearance appearance)
    {
        // Validating first means output always passes the checks FromJson applies.
        Validate(appearance);
        return new JObject { ["appearanceVersion"]=1, ["name"]=appearance.Name, ["parts"]=Map(appearance.Parts), ["colors"]=Map(appearance.Colors), ["cosmetics"]=Map(appearance.Cosmetics), ["skinSet"]=appearance.SkinSet }.ToString(Formatting.Indented);
    }
    public static CatAppearance FromJson(string json)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(json)) throw new FormatException("Empty appearance JSON.");
            // Repeated keys throw instead of the last one silently winning, at every nesting
            // level.
            var obj=JObject.Parse(json,new JsonLoadSettings{ DuplicatePropertyNameHandling=DuplicatePropertyNameHandling.Error });
            // The type check comes before the cast, so strings or floats are rejected rather than
            // converted. An oversized integer overflows into the catch below.
            if (obj["appearanceVersion"]?.Type!=JTokenType.Integer || (int)obj["appearanceVersion"]!=1) throw new FormatException("Unsupported appearanceVersion.");
            if (obj["name"]?.Type!=JTokenType.String || (obj["skinSet"]!=null && obj["skinSet"].Type!=JTokenType.Null && obj["skinSet"].Type!=JTokenType.String)) throw new FormatException("Invalid appearance name or skinSet.");
            // A missing or null skinSet loads as null, which means no skin set.
            var app=new CatAppearance{ Name=(string)obj["name"],SkinSet=(string)obj["skinSet"],Parts=ReadMap(obj["parts"]),Colors=ReadMap(obj["colors"]),Cosmetics=ReadMap(obj["cosmetics"])};
            Validate(app); return app;
        } catch (Exception e) when (e is Newtonsoft.Json.JsonException or ArgumentException or InvalidCastException or OverflowException) { throw new FormatException("Malformed cat appearance JSON.", e); }
    }
    static Dictionary<string,string> ReadMap(JToken token)
    {
        if (token is not JObject o) throw new FormatException("Expected an appearance id map.");
        var m=new Dictionary<string,string>(StringComparer.Ordinal);
        foreach (var p in o.Properties()) { if (p.Value.Type!=JTokenType.String) throw new FormatException("Appearance ids must be strings."); m.Add(p.Name,(string)p.Value); }
        return m;
    }
    public static void Validate(CatAppearance appearance)
    {
        if (appearance==null||string.IsNullOrWhiteSpace(appearance.Name)) throw new FormatException("Appearance requires a name.");
        ValidateMap(appearance.Parts,CatSlots.Parts); ValidateMap(appearance.Colors,CatSlots.Channels); ValidateMap(appearance.Cosmetics,CatSlots.Cosmetics);
        // Null is allowed, but a present skin set id must not be blank.
        if (appearance.SkinSet!=null && string.IsNullOrWhiteSpace(appearance.SkinSet)) throw new FormatException("Empty skin set id.");
    }
    /// <summary>
    /// Equal count plus every slot present means no extra or missing keys are accepted. Blank ids
    /// also fail.
    /// </summary>
    static void ValidateMap(Dictionary<string,string> map,string[] keys){ if(map==null||map.Count!=keys.Length||keys.Any(k=>!map.TryGetValue(k,out var v)||string.IsNullOrWhiteSpace(v))) throw new FormatException("Incomplete or invalid appearance id map."); }
    /// <summary>
    /// Ordinal key order keeps the JSON output identical for equal appearances.
    /// </summary>
    static JObject Map(Dictionary<string,string> values)=>new(values.OrderBy(p=>p.Key,StringComparer.Ordinal).Select(p=>new JProperty(p.Key,p.Value)));
}
public enum CatFacing { Front, Back, Side }
