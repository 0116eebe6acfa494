using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

namespace ValraVik.Game {
/// <summary>Loads painted buildings, goods, effects and emotes for the live farm.</summary>
public sealed class PaintedPropLibrary {
    public const string BuildingPath="Buildings/Painted/";
    public const string EffectPath="Effects/Painted/";
    public const string EmotePath="UI/Emotes/";
    public const float BuildingPixelsPerUnit=256f,EffectPixelsPerUnit=190f;
    private static PaintedPropLibrary runtime;
    private static bool attempted,emotesAttempted;
    private static readonly Dictionary<EmoteId,Sprite> emotes=new Dictionary<EmoteId,Sprite>();
    private readonly Dictionary<string,PaintedBuilding> buildings=new Dictionary<string,PaintedBuilding>(StringComparer.Ordinal);
    private readonly Dictionary<string,PaintedEffectStrip> effects=new Dictionary<string,PaintedEffectStrip>(StringComparer.Ordinal);
    private readonly Dictionary<string,PaintedGood> goods=new Dictionary<string,PaintedGood>(StringComparer.Ordinal);
    public int Version {get;private set;}=1;
    public IReadOnlyDictionary<string,PaintedBuilding> Buildings {get{return buildings;}}
    public IReadOnlyDictionary<string,PaintedEffectStrip> Effects {get{return effects;}}
    public IReadOnlyDictionary<string,PaintedGood> Goods {get{return goods;}}
    public WeatherPuddles Scuffs {get;private set;}
    public Material Material {get;private set;}
    public Material EmissiveMaterial {get;private set;}
    public Material BuildingMaterial {get;private set;}
    public static PaintedPropLibrary Current {get{return runtime;}}

    /// <summary>
    /// NaN fails the f&gt;0f test, so this rejects NaN, zero, negatives and infinity.
    /// </summary>
    private static bool Positive(float f){return f>0f && !float.IsInfinity(f);}
    /// <summary>
    /// Bounds are inclusive, and NaN fails every comparison.
    /// </summary>
    private static bool Pivot(float x,float y){return x>=0f && x<=1f && y>=0f && y<=1f;}
    /// <summary>
    /// Dots, slashes and colons are rejected so a name appended to a Resources path stays one
    /// segment with no extension.
    /// </summary>
    private static bool Name(string s){return !string.IsNullOrWhiteSpace(s) && s.IndexOfAny(new Char[]{'/','\\','.',':'})<0;}

    /// <summary>
    /// Returns null only when both texts are blank; any invalid content throws FormatException
    /// instead.
    /// </summary>
    public static PaintedPropLibrary Parse(string buildingJson,string effectJson=null) {
        if(string.IsNullOrWhiteSpace(buildingJson) && string.IsNullOrWhiteSpace(effectJson)) return null;
        PaintedPropLibrary l=new PaintedPropLibrary();
        try {
        if(!string.IsNullOrWhiteSpace(buildingJson)) {
        BuildingManifest m=JsonConvert.DeserializeObject<BuildingManifest>(buildingJson);
        // Pixels per unit must be exactly 256. An omitted version defaults to 1 through the
        // manifest initializer.
        if(m==null || m.Buildings==null || m.PixelsPerUnit!=BuildingPixelsPerUnit || m.Version<1 || m.Version>2) throw new FormatException("Painted buildings require version 1/2, pixelsPerUnit 256 and buildings.");
        l.Version=m.Version;
        foreach(KeyValuePair<string,PaintedBuilding> pair in m.Buildings) {
            PaintedBuilding b=pair.Value;
            // A building with a camera entry must also be marked front.
            if(!Name(pair.Key) || b==null || !Positive(b.Width) || b.States==null || b.States.Length==0 || (b.Camera!=null && !b.Front)) throw new FormatException("Invalid painted building: "+pair.Key);
            // Each roof, door and open-door texture, plus the weathered one, becomes an extra
            // state that copies the "done" state's size and pivot. The states are added before the
            // check below, so their names and duplicates are validated too.
            if(b.Paint!=null) {PaintedHouseLayers paint=b.Paint;PaintedBuildingState basis=Array.Find(b.States,delegate(PaintedBuildingState s){return s.State=="done";});if(basis==null || paint.Roof==null || paint.Door==null || paint.DoorOpen==null || paint.Roofs==null || paint.Doors==null || !Name(paint.Weathered)) throw new FormatException("Invalid house paint layers.");List<PaintedBuildingState> states=new List<PaintedBuildingState>(b.States);foreach(Dictionary<string,string> album in new Dictionary<string,string>[]{paint.Roof,paint.Door,paint.DoorOpen}) foreach(string texture in album.Values) AddPaintImage(states,basis,texture);AddPaintImage(states,basis,paint.Weathered);b.States=states.ToArray();}
            HashSet<string> stateNames=new HashSet<string>(StringComparer.Ordinal);
            foreach(PaintedBuildingState f in b.States) {
                if(f==null || !Name(f.State) || !stateNames.Add(f.State) || !Name(f.Texture) || f.Width<=0 || f.Height<=0 || !Pivot(f.PivotX,f.PivotY)) throw new FormatException("Invalid painted building state: "+pair.Key);
                // A 512-pixel-wide state gives 512/256 = 2 world units.
                f.WorldWidth=f.Width/BuildingPixelsPerUnit;
            }
            if(b.AnchorData!=null) foreach(KeyValuePair<string,Newtonsoft.Json.Linq.JToken> a in b.AnchorData) {
                if(a.Value==null || a.Value.Type!=Newtonsoft.Json.Linq.JTokenType.Array) throw new FormatException("Invalid painted building anchor.");
                if(a.Key=="slots" || a.Key=="plates" || a.Key=="seats") {
                    // Token types are checked before ToObject, so strings, booleans or nulls
                    // inside a place fail here rather than being converted.
                    foreach(Newtonsoft.Json.Linq.JToken item in (Newtonsoft.Json.Linq.JArray)a.Value) { if(item.Type!=Newtonsoft.Json.Linq.JTokenType.Array) throw new FormatException("Invalid painted building places.");foreach(Newtonsoft.Json.Linq.JToken number in (Newtonsoft.Json.Linq.JArray)item) if(number.Type!=Newtonsoft.Json.Linq.JTokenType.Float && number.Type!=Newtonsoft.Json.Linq.JTokenType.Integer) throw new FormatException("Invalid painted place number.");}
                    // Seats are [x,y]; slots and plates are [x,y,size] with a positive size.
                    float[][] places=a.Value.ToObject<float[][]>();int need=a.Key=="seats"?2:3;foreach(float[] p in places) if(p==null || p.Length!=need || !Pivot(p[0],p[1]) || (need==3 && !Positive(p[2]))) throw new FormatException("Invalid painted building places: "+a.Key);
                    if(a.Key=="slots") b.Slots=places; else if(a.Key=="plates") b.Plates=places; else b.Seats=places;
                } else {
                    float[] p=a.Value.ToObject<float[]>();
                    if(p==null || p.Length!=2 || !Pivot(p[0],p[1])) throw new FormatException("Invalid painted building anchor.");
                    b.Anchors.Add(a.Key,p);
                }
            }
            // The panel is [x0,y0,x1,y1] in 0..1, and it must have positive width and height.
            if(b.TextPanel!=null && (b.TextPanel.Length!=4 || !Pivot(b.TextPanel[0],b.TextPanel[1]) || !Pivot(b.TextPanel[2],b.TextPanel[3]) || b.TextPanel[2]<=b.TextPanel[0] || b.TextPanel[3]<=b.TextPanel[1])) throw new FormatException("Invalid painted text panel: "+pair.Key);
            // Overlap must lie in [0, 0.5).
            if(b.Overlap<0f || b.Overlap>=.5f) throw new FormatException("Invalid painted overlap: "+pair.Key);
            l.buildings.Add(pair.Key,b);
        }
        if(m.Goods!=null) foreach(KeyValuePair<string,PaintedGood> pair in m.Goods) {
            PaintedGood good=pair.Value;
            if(!Name(pair.Key) || good==null || !Name(good.Texture) || good.Width<=0 || good.Height<=0 || !Pivot(good.PivotX,good.PivotY)) throw new FormatException("Invalid painted goods.");
            l.goods.Add(pair.Key,good);
        }
        }
        if(!string.IsNullOrWhiteSpace(effectJson)) {
        EffectManifest m=JsonConvert.DeserializeObject<EffectManifest>(effectJson);
        l.Scuffs=m==null?null:m.Scuffs;
        // Scuffs are checked before the manifest check, but any failure still rejects the whole
        // effects text.
        if(l.Scuffs!=null) {WeatherPuddles a=l.Scuffs;if(!Positive(a.PixelsPerUnit) || a.Frames==null || a.Frames.Length==0) throw new FormatException("Invalid scuff media.");foreach(WeatherSprite f in a.Frames) if(f==null || !Name(f.Texture) || f.Width<=0 || f.Height<=0) throw new FormatException("Invalid scuff frame.");}
        // Pixels per unit must be exactly 190.
        if(m==null || m.Effects==null || m.PixelsPerUnit!=EffectPixelsPerUnit) throw new FormatException("Painted effects require pixelsPerUnit 190 and effects.");
        foreach(KeyValuePair<string,PaintedEffectStrip> pair in m.Effects) {
            PaintedEffectStrip e=pair.Value;
            // An effect is sized either by WidthCats alone or, when WidthOf is set, by WidthOf,
            // Anchor, WidthFraction and its own pixels per unit.
            if(!Name(pair.Key) || e==null || e.Frames<=0 || e.Fps<=0 || double.IsInfinity(e.Fps) || double.IsNaN(e.Fps) || e.CellWidth<=0 || e.CellHeight<=0 || !Pivot(e.PivotX,e.PivotY) || (e.WidthOf==null?!Positive(e.WidthCats):(!Name(e.WidthOf) || !Name(e.Anchor) || !Positive(e.WidthFraction) || !Positive(e.PixelsPerUnit)))) throw new FormatException("Invalid painted effect: "+pair.Key);
            // Strips sized by WidthCats always use the fixed 190.
            if(e.WidthOf==null) e.PixelsPerUnit=EffectPixelsPerUnit;
            l.effects.Add(pair.Key,e);
        }
        }
        return l;
        } catch(JsonException e) { throw new FormatException("Invalid painted prop JSON.",e); }
    }

    /// <summary>
    /// The extra state is named after its texture, so Building(key, texture) finds it.
    /// </summary>
    private static void AddPaintImage(List<PaintedBuildingState> images,PaintedBuildingState basis,string texture) {images.Add(new PaintedBuildingState{State=texture,Texture=texture,Width=basis.Width,Height=basis.Height,PivotX=basis.PivotX,PivotY=basis.PivotY});}

    public PaintedBuildingState Building(string key,string state) {
        PaintedBuilding b;
        if(!buildings.TryGetValue(key,out b)) return null;
        // A state whose sprite did not load counts as missing. The first matching state wins.
        foreach(PaintedBuildingState s in b.States) if(s.State==state && s.Sprite!=null) return s;
        return null;
    }

    public PaintedBuilding Entry(string key) {
        PaintedBuilding b;return buildings.TryGetValue(key,out b)?b:null;
    }

    public float[] Anchor(string key,string name) {
        PaintedBuilding b;
        float[] p;
        return buildings.TryGetValue(key,out b) && b.Anchors!=null && b.Anchors.TryGetValue(name,out p)?p:null;
    }

    public PaintedEffectStrip Effect(string id) {
        // Strips whose image failed the size check have no sprites and are reported as missing.
        PaintedEffectStrip e; return effects.TryGetValue(id,out e) && e.Sprites!=null ? e : null;
    }
    public PaintedGood Good(string id) {PaintedGood g;return goods.TryGetValue(id,out g) && g.Sprite!=null?g:null;}
    public Sprite Emote(EmoteId id) {
        return LoadEmote(id);
    }
    /// <summary>
    /// Emotes are loaded once per session. Missing textures just leave their id absent.
    /// </summary>
    public static Sprite LoadEmote(EmoteId id) {
        if(!emotesAttempted) {
            emotesAttempted=true;
            // Bottom-centre pivot and pixels per unit equal to the height make every emote one
            // world unit tall.
            foreach(EmoteId item in Enum.GetValues(typeof(EmoteId))) {Texture2D t=Resources.Load<Texture2D>(EmotePath+"emote_"+item.ToString().ToLowerInvariant());if(t!=null) emotes[item]=Sprite.Create(t,new Rect(0,0,t.width,t.height),new Vector2(.5f,0f),t.height,0,SpriteMeshType.FullRect);}
        }
        Sprite sprite;return emotes.TryGetValue(id,out sprite)?sprite:null;
    }

    /// <summary>
    /// Runs at most once until ResetRuntime. A failed load keeps returning null.
    /// </summary>
    public static PaintedPropLibrary LoadRuntime() {
        if(attempted) return runtime;
        attempted=true;
        TextAsset buildings=Resources.Load<TextAsset>(BuildingPath+"buildings");
        TextAsset effects=Resources.Load<TextAsset>(EffectPath+"effects");
        PaintedPropLibrary result=null;
        // Buildings and effects are parsed separately, so a bad effects file keeps the buildings
        // and the reverse.
        try {result=Parse(buildings==null?null:buildings.text);} catch(FormatException e) {Debug.LogWarning(e.Message);}
        try {
            PaintedPropLibrary effectOnly=Parse(null,effects==null?null:effects.text);
            if(effectOnly!=null) {
                // The building-only parse never holds effects, so these Adds cannot collide.
                if(result==null) result=effectOnly;
                else {foreach(KeyValuePair<string,PaintedEffectStrip> item in effectOnly.effects) result.effects.Add(item.Key,item.Value);result.Scuffs=effectOnly.Scuffs;}
            }
        } catch(FormatException e) {Debug.LogWarning(e.Message);}
        if(result==null) return null;
        Shader shader=Resources.Load<Shader>("Shaders/FarmCatPaint");
        // Without a usable shader the whole library is dropped, even when the data parsed.
        if(shader==null || !shader.isSupported) return null;
        foreach(PaintedBuilding building in result.buildings.Values)
        foreach(PaintedBuildingState state in building.States) {
            Texture2D image=Resources.Load<Texture2D>(BuildingPath+state.Texture);
            // Size mismatches leave Sprite null, and lookups then skip the state.
            if(image!=null && image.width==state.Width && image.height==state.Height) state.Sprite=Sprite.Create(image,new Rect(0,0,image.width,image.height),new Vector2(state.PivotX,state.PivotY),BuildingPixelsPerUnit,0,SpriteMeshType.FullRect);
        }
        foreach(KeyValuePair<string,PaintedEffectStrip> pair in result.effects) {
            PaintedEffectStrip strip=pair.Value;
            Texture2D image=Resources.Load<Texture2D>(EffectPath+pair.Key);
            // The long cast keeps Frames*CellWidth from overflowing int. Frames are laid left to
            // right along the bottom row.
            if(image==null || (long)strip.Frames*strip.CellWidth>image.width || strip.CellHeight>image.height) continue;
            strip.Sprites=new Sprite[strip.Frames];
            for(int i=0;i<strip.Frames;i++)
                strip.Sprites[i]=Sprite.Create(image,new Rect(i*strip.CellWidth,0,strip.CellWidth,strip.CellHeight),new Vector2(strip.PivotX,strip.PivotY),strip.PixelsPerUnit,0,SpriteMeshType.FullRect);
        }
        foreach(PaintedGood good in result.goods.Values) {
            // Goods share the building folder and the 256 pixels per unit.
            Texture2D image=Resources.Load<Texture2D>(BuildingPath+good.Texture);
            if(image!=null && image.width==good.Width && image.height==good.Height) good.Sprite=Sprite.Create(image,new Rect(0,0,good.Width,good.Height),new Vector2(good.PivotX,good.PivotY),BuildingPixelsPerUnit,0,SpriteMeshType.FullRect);
        }
        result.Material=new Material(shader){name="Shared painted props (runtime)",hideFlags=HideFlags.DontSave};
        result.EmissiveMaterial=new Material(result.Material){name="Painted building light (runtime)"};
        result.EmissiveMaterial.SetColor("_Color",Color.white);
        result.BuildingMaterial=new Material(result.Material){name="Painted building depth (runtime)"};
        // Geometry+450 is queue 2450, Unity's AlphaTest queue. The 0.5 cutoff is used with depth
        // writes.
        result.BuildingMaterial.SetFloat("_ZWrite",1f);result.BuildingMaterial.SetFloat("_Cutoff",.5f);result.BuildingMaterial.renderQueue=(int)UnityEngine.Rendering.RenderQueue.Geometry+450;
        runtime=result;
        return runtime;
    }

    /// <summary>
    /// SubsystemRegistration runs at the start of each play session, so these statics are cleared
    /// even without a domain reload.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetRuntime() {
        if(runtime!=null) {
            foreach(PaintedBuilding building in runtime.buildings.Values) foreach(PaintedBuildingState state in building.States) if(state.Sprite!=null) GreyboxMaterials.Release(state.Sprite);
            foreach(PaintedEffectStrip strip in runtime.effects.Values) if(strip.Sprites!=null) foreach(Sprite s in strip.Sprites) GreyboxMaterials.Release(s);
            foreach(PaintedGood good in runtime.goods.Values) if(good.Sprite!=null) GreyboxMaterials.Release(good.Sprite);
            GreyboxMaterials.Release(runtime.Material);GreyboxMaterials.Release(runtime.EmissiveMaterial);GreyboxMaterials.Release(runtime.BuildingMaterial);
        }
        foreach(Sprite sprite in emotes.Values) GreyboxMaterials.Release(sprite);
        // Clearing the flags lets the next LoadRuntime and LoadEmote try again.
        emotes.Clear();runtime=null;attempted=false;emotesAttempted=false;
    }

    private sealed class BuildingManifest {
        /// <summary>
        /// Version stays 1 when the JSON omits it.
        /// </summary>
        public int Version{get;set;}=1; public float PixelsPerUnit{get;set;}
        public Dictionary<string,PaintedBuilding> Buildings{get;set;}
        public Dictionary<string,PaintedGood> Goods{get;set;}
    }
    private sealed class EffectManifest {
        public float PixelsPerUnit{get;set;}
        public Dictionary<string,PaintedEffectStrip> Effects{get;set;}
        public WeatherPuddles Scuffs{get;set;}
    }
}

/// <summary>Marker shown above a ready crop.</summary>
[DefaultExecutionOrder(100)]
public sealed class PaintedReadyMarker : PaintedCard {
    private Renderer[] targets;
    private Vector3 fallback;
    private float seconds;
    private float cellSize;
    private int cell;
    public static PaintedReadyMarker Create(Transform parent,string label,PaintedCropLibrary library,int cell,float cellSize) {
        GameObject o=new GameObject(label);o.transform.SetParent(parent,false);
        PaintedReadyMarker m=o.AddComponent<PaintedReadyMarker>();m.cell=cell;m.cellSize=cellSize;m.InitializeCard(library.Material);m.card.sortingOrder=10;
        m.ShowReference(library.ReadyMarker.Sprite,PaintedPlants.ReadyWorldScale(library.ReadyMarker,cellSize));
        return m;
    }
    /// <summary>
    /// Calls LateUpdate at once so the marker is placed in the same frame it is refreshed.
    /// </summary>
    public void Refresh(Renderer[] cropRenderers,Vector3 cropBase,float timer) {targets=cropRenderers;fallback=cropBase;seconds=timer;LateUpdate();}
    private void LateUpdate() {
        transform.position=PaintedPlants.ReadyPosition(PaintedPlants.RendererTop(targets,fallback),seconds,cell,cellSize);
        Face(Camera.main);
    }
}
}
