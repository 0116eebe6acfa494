using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValraVik.Game
{
    public static class PaintedCatPlayback
    {
        /// <summary>
        /// Returns 0 for no frames, a non-positive rate or NaN time, and clamps negative time to 0.
        /// Example: 1.25 s at 8 fps over 6 frames gives raw 10, so frame 4 when looping and 5, the
        /// last, when not.
        /// </summary>
        public static int FrameIndex(double seconds, double fps, int frames, bool loop)
        {
            if (frames <= 0 || fps <= 0 || double.IsNaN(seconds)) return 0;
            var raw = Math.Floor(Math.Max(0, seconds) * fps);
            // Infinite time keeps the cast below in range: a looping clip restarts at 0 and a
            // one-shot clip holds its last frame.
            if (double.IsInfinity(raw)) return loop ? 0 : frames - 1;
            return (int)(loop ? raw % frames : Math.Min(raw, frames - 1d));
        }
        /// <summary>
        /// Looping clips never finish.
        /// </summary>
        public static bool IsFinished(double seconds, PaintedCatClip clip) => !clip.Loop && seconds >= clip.Duration;
    }

    public sealed class PaintedCatColor
    {
        public string Id { get; }
        public Color Color { get; }
        public Vector4 Shift { get; }
        /// <summary>
        /// Original entries get the neutral (0,1,0,0) shift. Other entries store hue, saturation as
        /// a ratio of 0.50 and value as an offset from 0.82. Example: #EAA05A has h .081, s .615
        /// and v .918, which gives (.081, 1.23, .098, 1).
        /// </summary>
        public PaintedCatColor(string id, string hex, bool original = false)
        {
            Id = id;
            Color = PaintedCatPalette.ParseHex(hex);
            var hsv = PaintedCatPalette.Hsv(Color);
            Shift = original ? new Vector4(0, 1, 0, 0)
                             : new Vector4(hsv.x, hsv.y / 0.50f, hsv.z - 0.82f, 1);
        }
    }

    public readonly struct PaintedCatColors
    {
        public readonly PaintedCatColor Fur;
        public readonly PaintedCatColor Eyes;
        public PaintedCatColors(PaintedCatColor fur, PaintedCatColor eyes)
        {
            Fur = fur;
            Eyes = eyes;
        }
    }

    public static class PaintedCatPalette
    {
        // A small avalanche hash keeps adjacent seeds maximally different before
        // choosing a palette entry. This intentionally produces whole-cat changes
        // instead of imperceptible HSV offsets.
        public readonly static PaintedCatColor[] Fur = { new("turquoise", "#83D2D2", true), new("orange", "#EAA05A"), new("cream", "#F3E8CF"), new("grey", "#9CAAB1"), new("charcoal", "#39434A"), new("peach", "#EFB79E"), new("lilac", "#B7A3CE"), new("mint", "#A5D7B6") };
        public readonly static PaintedCatColor[] Eyes = { new("green", "#87B83D", true), new("amber", "#EAC44F"), new("blue", "#60A8D8"), new("violet", "#AE80CF") };
        /// <summary>
        /// Unchecked uint arithmetic wraps on overflow, and a negative seed maps to a large uint.
        /// The different salts keep the fur and eye picks independent for one seed.
        /// </summary>
        public static uint Hash(int seed, uint salt)
        {
            var x = unchecked((uint)seed ^ salt); x = (x ^ (x >> 16)) * 0x7feb352d; x = (x ^ (x >> 15)) * 0x846ca68b; return x ^ (x >> 16);
        }
        public static PaintedCatColors FromSeed(int seed) => new(Fur[Hash(seed, 0x9e3779b9) % Fur.Length], Eyes[Hash(seed, 0x85ebca6b) % Eyes.Length]);
        public static void SaveChoice(Character.CatAppearance appearance, PaintedCatColors colors) { appearance.Colors["fur"] = colors.Fur.Id; appearance.Colors["eye"] = colors.Eyes.Id; }
        /// <summary>
        /// A null appearance or a missing key falls back to ids that Legacy maps to the first entry
        /// of each palette. The keys must match the ones SaveChoice writes.
        /// </summary>
        public static PaintedCatColors FromAppearance(Character.CatAppearance appearance)
        {
            var c = appearance?.Colors;
            var fur = c != null && c.TryGetValue("fur", out var f) ? f : "teal";
            var eye = c != null && c.TryGetValue("eye", out var e) ? e : "green";
            return new(Legacy(fur, false), Legacy(eye, true));
        }
        public static PaintedCatColors ForCat(int seed, bool foreman, Character.CatAppearance appearance) => foreman ? FromAppearance(appearance) : FromSeed(seed);
        /// <summary>
        /// An exact id wins. Known old names and "#RRGGBB" strings snap to the nearest entry of
        /// this palette, and anything else gets the first entry. The hex text is checked before
        /// ParseHex, which would throw on bad input.
        /// </summary>
        private static PaintedCatColor Legacy(string id, bool eye)
        {
            var palette = eye ? Eyes : Fur;
            if (!eye && (id == "teal" || id == "turquoise")) return Fur[0];
            if (eye && id == "green") return Eyes[0];
            foreach (var c in palette) if (c.Id == id) return c;
            return id switch
            {
                "black" => Nearest(ParseHex("#39434A"), palette),
                "white" => Nearest(ParseHex("#FAFBF4"), palette),
                "brown" => Nearest(ParseHex("#96715B"), palette),
                "gold" => Nearest(ParseHex("#EAC44F"), palette),
                _ => (id!=null&&id.Length==7&&id[0]=='#'&&uint.TryParse(id.Substring(1),System.Globalization.NumberStyles.HexNumber,System.Globalization.CultureInfo.InvariantCulture,out _)) ? Nearest(ParseHex(id),palette) : palette[0],
            };
        }
        /// <summary>
        /// Uses squared RGB distance. On a tie the earlier entry wins, and an empty palette throws.
        /// </summary>
        public static PaintedCatColor Nearest(Color color, PaintedCatColor[] palette)
        {
            var best=palette[0];
            var score=float.MaxValue;
            foreach(var c in palette)
            {
                var dr=color.r-c.Color.r;
                var dg=color.g-c.Color.g;
                var db=color.b-c.Color.b;
                var d=dr*dr+dg*dg+db*db;
                if(d<score)
                {
                    score=d;
                    best=c;
                }
            }
            return best;
        }
        /// <summary>
        /// Expects '#' followed by six hex digits and throws otherwise. Alpha is always 1.
        /// </summary>
        public static Color ParseHex(string hex) => new(byte.Parse(hex.Substring(1, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture) / 255f, byte.Parse(hex.Substring(3, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture) / 255f, byte.Parse(hex.Substring(5, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture) / 255f, 1);
        /// <summary>
        /// Hue is wrapped into [0,1) by the +1 and %1. A grey has hue 0, and black also has
        /// saturation 0.
        /// </summary>
        public static Vector3 Hsv(Color color)
        {
            var max = Math.Max(color.r, Math.Max(color.g, color.b)); var min = Math.Min(color.r, Math.Min(color.g, color.b)); var d = max - min;
            return new Vector3(((d <= 0 ? 0 : max == color.r ? (color.g - color.b) / d : max == color.g ? 2 + (color.b - color.r) / d : 4 + (color.r - color.g) / d) / 6 + 1) % 1, max <= 0 ? 0 : d / max, max);
        }
    }

    public readonly struct PaintedAccessoryPose
    {
        public readonly float X;
        public readonly float Y;
        public readonly float Rotation;
        public PaintedAccessoryPose(float x, float y, float rotation) { X = x; Y = y; Rotation = rotation; }
    }

    public static class PaintedCatAccessories
    {
        // Key saturation and value that a job colour's garment shift is measured from.
        public const float KeySaturation = .77f;
        public const float KeyValue = .75f;
        private readonly static Dictionary<Core.CatJob, Color> JobTints = CreateJobTints();

        private static Dictionary<Core.CatJob, Color> CreateJobTints()
        {
            var tints = new Dictionary<Core.CatJob, Color>();
            foreach (Core.CatJob job in Enum.GetValues(typeof(Core.CatJob)))
            {
                tints.Add(job, PaintedCatPalette.ParseHex(CatBrainPresentation.JobColor(job)));
            }
            return tints;
        }
        public static Color JobTint(Core.CatJob job) => JobTints.TryGetValue(job, out var tint) ? tint : Color.white;
        /// <summary>
        /// Jobless cats get a zero vector, which differs from any job result because w stays 1 for
        /// jobs. A job colour at exactly s .77 and v .75 gives (h, 1, 0, 1).
        /// </summary>
        public static Vector4 Garment(Core.CatJob job)
        {
            if (job == Core.CatJob.None) return Vector4.zero;
            Color.RGBToHSV(PaintedCatPalette.ParseHex(CatBrainPresentation.JobColor(job)), out var h, out var s, out var v);
            return new Vector4(h, s / KeySaturation, v - KeyValue, 1);
        }
        /// <summary>
        /// Only helpers with a job wear uniform colours. Helper id 0 is the one Create treats as
        /// the foreman.
        /// </summary>
        public static string UniformColor(int helperId, Core.CatJob job) => helperId != 0 && job != Core.CatJob.None ? CatBrainPresentation.JobColor(job) : null;
        public static bool Visible(PaintedCatClip clip, PaintedCatAccessory accessory, Character.CatFacing facing, bool enabled) => enabled && clip != null && clip.Accessories && clip.Anchors != null && accessory?.For(facing) != null;
        /// <summary>
        /// Each anchor row holds x/y pairs, with neck at 4-5, eyes at 2-3 and the default at 0-1,
        /// and rotation at 6. Pixels are measured from the pivot, so an x of 70 with pivot .5, cell
        /// 128 and 100 px per unit gives .06. Mirroring reverses the rotation's sign.
        /// </summary>
        public static PaintedAccessoryPose Pose(PaintedCatClip clip, PaintedCatAccessory accessory, int frame, bool mirror, float scale = 1f)
        {
            var a = clip.Anchors[frame]; var anchor = accessory.Anchor == "neck" ? 4 : accessory.Anchor == "eyes" ? 2 : 0;
            var x = (a[anchor] - clip.PivotX * clip.CellWidth) / clip.PixelsPerUnit; var y = (a[anchor + 1] - clip.PivotY * clip.CellHeight) / clip.PixelsPerUnit;
            // The head offset is in units and is added before scaling.
            if (accessory.Slot == "head") y += accessory.Offset;
            return new PaintedAccessoryPose((mirror ? -x : x) * scale, y * scale, mirror ? a[6] : -a[6]);
        }
    }

    public sealed class PaintedCatView : MonoBehaviour
    {
        public PaintedCatClip PlaybackClip { get; private set; }
        private PaintedCatLibrary library;
        private PaintedCatAccessory headAccessory;
        private SpriteRenderer body, head, neck, product, bandage;
        private SpriteRenderer silhouette;
        private SpriteRenderer baconBundle;
        // the carried item and up to four more bundled on the back
        public const int PileMax = 5;
        public const float PileStep = 0.78f;
        /// <summary>
        /// The first carried item is drawn by the product renderer, so only the remaining four need
        /// their own slots.
        /// </summary>
        private readonly SpriteRenderer[] pileSlots = new SpriteRenderer[PileMax - 1];
        private readonly string[] pileItems = new string[PileMax];
        private int pileCount;
        private MaterialPropertyBlock properties;
        private MaterialPropertyBlock accessoryProperties;
        private MaterialPropertyBlock productProperties;
        private string action;
        private double time;
        private float appliedDip;
        private float phase;
        private int helperId;
        private bool lastUniform;
        /// <summary>
        /// An impossible job value makes the first Show always write the garment vector.
        /// </summary>
        private Core.CatJob lastJob = (Core.CatJob)(-1);
        private static readonly int FurId = Shader.PropertyToID("_FurHSV");
        private static readonly int EyeId = Shader.PropertyToID("_EyeHSV");
        private static readonly int FeetId = Shader.PropertyToID("_FeetWS");
        private static readonly int GarmentId = Shader.PropertyToID("_GarmentHSV");
        public bool SilhouetteShown { get; set; }
        // the helper's current carry dresses the carrier's pile
        public void SetPile(Core.HelperState helper)
        {
            // Carries beyond PileMax are dropped, and entries after pileCount are never read.
            pileCount = 0;
            foreach (var c in Core.FarmCarry.All(helper))
            {
                if (pileCount >= PileMax) return;
                pileItems[pileCount++] = c.CropId;
            }
        }
        public double PlaybackTime { get; private set; }
        public SpriteRenderer Body => body;
        public SpriteRenderer Head => head;
        public SpriteRenderer Neck => neck;
        public SpriteRenderer Product => product;
        public SpriteRenderer Bandage => bandage;
        public void Restart() => action = null;
        /// <summary>
        /// Returns null when the cat library cannot load. The root scale sets the cat's height, and
        /// the SortingGroup keeps every slot ordered as one unit.
        /// </summary>
        public static PaintedCatView Create(Transform parent, float height, float phase, int helperId, int seed, Character.CatAppearance appearance)
        {
            var library = PaintedCatLibrary.LoadRuntime(); if (library == null) return null;
            var root = new GameObject("Painted cat"); root.transform.SetParent(parent, false); root.transform.localScale = Vector3.one * height; root.AddComponent<SortingGroup>();
            var view = root.AddComponent<PaintedCatView>(); view.library = library; view.phase = phase; view.helperId = helperId;
            view.body = root.AddComponent<SpriteRenderer>(); view.body.sharedMaterial = library.Material;
            if (library.SilhouetteMaterial!=null) { view.silhouette=view.MakeSlot("Behind-house silhouette",0); view.silhouette.sharedMaterial=library.SilhouetteMaterial; }
            view.head = view.MakeSlot("Head accessory", 2); view.neck = view.MakeSlot("Job neckerchief", 1); view.product = view.MakeSlot("Harvest product", 3); view.product.sharedMaterial = PaintedCropLibrary.ProductMaterial;
            view.bandage = view.MakeSlot("Injury bandage", 4);
            view.bandage.sharedMaterial = PaintedCropLibrary.ProductMaterial;
            view.bandage.sprite = PaintedPropLibrary.LoadRuntime()?.Effect("bandage")?.Sprites[0] ?? InjuryMarks.Fallback;
            view.headAccessory = library.HeadFor(seed, helperId == 0);
            view.properties = new MaterialPropertyBlock();
            view.accessoryProperties = new MaterialPropertyBlock();
            view.productProperties = new MaterialPropertyBlock();
            // Accessory slots share the body material, so they get the neutral shift of an
            // original palette entry instead of this cat's colours.
            view.accessoryProperties.SetVector(FurId, new Vector4(0, 1, 0, 0));
            view.accessoryProperties.SetVector(EyeId, new Vector4(0, 1, 0, 0));
            view.SetColors(PaintedCatPalette.ForCat(seed, helperId == 0, appearance));
            // Draws an idle frame at once so the body has a sprite before the first update.
            view.Show("idle", Character.CatFacing.Side, false, 0, 1, Core.CatJob.None);
            return view;
        }
        // Each cat has its own material shift – one texture, unlimited distinct cats
        public void SetColors(PaintedCatColors colors) { properties.SetVector(FurId, colors.Fur.Shift); properties.SetVector(EyeId, colors.Eyes.Shift); body.SetPropertyBlock(properties); }
        public void SetFeet(Vector3 feet)
        {
            var worldFeet = new Vector4(feet.x, feet.y, feet.z, 1);
            properties.SetVector(FeetId, worldFeet); body.SetPropertyBlock(properties);
            silhouette?.SetPropertyBlock(properties);
            accessoryProperties.SetVector(FeetId, worldFeet); head.SetPropertyBlock(accessoryProperties); neck.SetPropertyBlock(accessoryProperties);
            productProperties.SetVector(FeetId, worldFeet); product.SetPropertyBlock(productProperties); bandage.SetPropertyBlock(productProperties);
            if (baconBundle != null) baconBundle.SetPropertyBlock(productProperties);
        }
        private SpriteRenderer MakeSlot(string label, int order)
        {
            var go = new GameObject(label); go.transform.SetParent(transform, false); var r = go.AddComponent<SpriteRenderer>(); r.sharedMaterial = library.Material; r.sortingOrder = order; r.enabled = false;
            return r;
        }
        public void Show(string rigAction, Character.CatFacing rigFacing, bool left, float dt, float animationSpeed, Core.CatJob job, string cropId = null, bool limp = false, bool hurt = false, int tier = 1, int? frameOverride = null)
        {
            var uniform = FarmUiSettings.Accessories && helperId != 0 && job != Core.CatJob.None && library.HasUniforms;
            var clipAction = rigAction == "harvest" ? PaintedHarvest.ClipForProduct(cropId) : rigAction;
            var clip = library.Resolve(clipAction, rigFacing, uniform);
            if (clip == null) { product.enabled = false; return; }
            // The garment is rewritten only when the job or the uniform state changes.
            if (lastJob != job || lastUniform != uniform) { lastJob = job; lastUniform = uniform; properties.SetVector(GarmentId, uniform ? PaintedCatAccessories.Garment(job) : Vector4.zero); body.SetPropertyBlock(properties); }
            // A new clip resets time. Looping clips start partway through by phase, so phase .25
            // on a 2 s loop starts at .5 s and cats stay out of step. Restart forces this reset.
            if (action != clipAction) { action = clipAction; time = clip.Loop ? phase * clip.Duration : 0; }
            // An override frame is clamped into the clip's range.
            var frame = frameOverride.HasValue ? Mathf.Clamp(frameOverride.Value, 0, clip.Frames - 1) : PaintedCatPlayback.FrameIndex(time, clip.Fps, clip.Frames, clip.Loop);
            PlaybackTime = time; PlaybackClip = clip;
            // Only right-facing art is flipped to face left.
            var mirror = left && clip.View == Character.CatFacing.Side;
            body.sprite = clip.Sprites[frame]; body.flipX = mirror;
            if (silhouette!=null) { silhouette.sprite=body.sprite; silhouette.flipX=mirror; silhouette.enabled=body.enabled&&SilhouetteShown; }
            // The limp dips up to .025 down during the first half of each animation second. It
            // moves by the difference from the last dip so the offset never accumulates.
            var dip = limp ? -.025f * Mathf.Max(0, Mathf.Sin((float)time * Mathf.PI * 2)) : 0;
            if (dip != appliedDip) { body.transform.localPosition += new Vector3(0, dip - appliedDip, 0); appliedDip = dip; }
            var hat = uniform ? library.HatFor(job, tier) : headAccessory;
            ShowSlot(head, hat, clip, frame, mirror, FarmUiSettings.Accessories);
            bandage.enabled = hurt && bandage.sharedMaterial != null;
            if (bandage.enabled)
            {
                var anchors = clip.Anchors?[frame];
                // Without anchors the bandage falls back to x 0 and y .85.
                var x = anchors != null ? (anchors[2] - clip.PivotX * clip.CellWidth) / clip.PixelsPerUnit : 0;
                var y = anchors != null ? (anchors[1] - clip.PivotY * clip.CellHeight) / clip.PixelsPerUnit : .85f;
                x += clip.View == Character.CatFacing.Side ? -.15f : .14f;
                bandage.transform.localPosition = new Vector3(mirror ? -x : x, y - .13f, -.006f);
                bandage.transform.localRotation = Quaternion.Euler(0, 0, (anchors != null ? mirror ? anchors[6] : -anchors[6] : 0) + (mirror ? 18 : -18));
                // Scales the bandage to .21 units wide, so a sprite .7 wide gets a scale of .3.
                bandage.transform.localScale = Vector3.one * (.21f / bandage.sprite.bounds.size.x);
            }
            neck.enabled = false;
            var crop = rigAction == "harvest" || PaintedHarvest.IsClip(rigAction) ? library.Product(cropId) : null;
            product.enabled = product.sharedMaterial != null && PaintedHarvest.Visible(clip, frame, crop?.Sprite != null);
            if (product.enabled) { product.transform.localScale = Vector3.one; product.sprite = crop.Sprite; var p = PaintedHarvest.LocalOffset(clip, clip.Holds[frame], mirror); product.transform.localPosition = new Vector3(p.x, p.y, -.002f); product.flipX = mirror; }
            // Every extra renderer is hidden first, then re-enabled only if this frame still uses
            // it.
            if (baconBundle!=null) baconBundle.enabled=false;
            foreach (var r in pileSlots) if (r!=null) r.enabled=false;
            // Carried goods replace the harvest product and are scaled to .30 units tall.
            var good = clip.Clip=="carry_goods"&&PaintedRanchGoods.Holds(clip,frame)?PaintedPropLibrary.Current?.Good(cropId)?.Sprite:null;
            if (good!=null&&product.sharedMaterial!=null)
            {
                var p=PaintedHarvest.LocalOffset(clip,clip.Holds[frame],mirror);
                product.enabled=true; product.sprite=good; product.flipX=mirror;
                product.transform.localScale=Vector3.one*(PaintedRanchGoods.Height/good.bounds.size.y);
                product.transform.localPosition=new Vector3(p.x,p.y-.15f,-.004f);
                for(var i=1;i<pileCount;i++)
                {
                    var extra=PaintedPropLibrary.Current?.Good(pileItems[i])?.Sprite;
                    if(extra==null) continue;
                    // Slots are created on first use and reused afterwards.
                    ref var slot=ref pileSlots[i-1];
                    if(slot==null) { slot=MakeSlot("Carry pile "+i,3); slot.sharedMaterial=product.sharedMaterial; }
                    var r=slot; r.SetPropertyBlock(productProperties);
                    r.enabled=true; r.sprite=extra; r.flipX=mirror; r.transform.localScale=Vector3.one*(PaintedRanchGoods.Height/extra.bounds.size.y);
                    // Each extra item sits .234 higher and .0006 nearer in z, so item 2 is at p.y
                    // + .318. A good with no sprite leaves its place empty.
                    r.transform.localPosition=new Vector3(p.x,p.y-.15f+.234f*i,-.004f-.0006f*i);
                }
                if(cropId=="pork_fat")
                {
                    var strips=PaintedPropLibrary.Current?.Good("bacon")?.Sprite;
                    if(strips!=null)
                    {
                        if(baconBundle==null) { baconBundle=MakeSlot("Bacon bundle",4); baconBundle.sharedMaterial=product.sharedMaterial; }
                        baconBundle.enabled=true; baconBundle.sprite=strips; baconBundle.flipX=mirror;
                        baconBundle.transform.localScale=Vector3.one*(.21f/strips.bounds.size.y);
                        // The bacon sits .12 toward the back side, mirrored with the cat.
                        baconBundle.transform.localPosition=new Vector3(p.x+(mirror?.12f:-.12f),p.y-.165f,-.002f);
                    }
                }
            }
            // Time advances after drawing, so this frame used the earlier time. Negative dt and
            // speed count as 0, and "lifted" always plays at .6 speed.
            time += Math.Max(0, dt) * (rigAction == "lifted" ? .6 : Math.Max(0, animationSpeed));
        }
        private static void ShowSlot(SpriteRenderer target, PaintedCatAccessory accessory, PaintedCatClip clip, int frame, bool mirror, bool enabled)
        {
            target.enabled = PaintedCatAccessories.Visible(clip, accessory, clip.View, enabled);
            if (!target.enabled) return;
            target.sprite = accessory.For(clip.View).Sprite; target.enabled = target.sprite != null;
            if (!target.enabled) return;
            var pose = PaintedCatAccessories.Pose(clip, accessory, frame, mirror);
            target.transform.localPosition = new Vector3(pose.X, pose.Y, -.001f); target.transform.localRotation = Quaternion.Euler(0, 0, pose.Rotation); target.flipX = mirror;
            // A tinting accessory keeps the colour already on the renderer.
            if (!accessory.Tint) target.color = Color.white;
        }
    }
}
