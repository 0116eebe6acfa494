using System;
using System.Text;
using ValraVik.Character;
using ValraVik.Core;
using UnityEngine;

namespace ValraVik.Game
{
    /// <summary>Job neckerchief and optional -brainDebug decision readout; world-space only.</summary>
    public sealed class CatBrainPresentation : MonoBehaviour
    {
        /// <summary>
        /// Read once from the command line and needs an exact match of the flag.
        /// </summary>
        static readonly bool DebugEnabled = Array.Exists(Environment.GetCommandLineArgs(), a => a == "-brainDebug");
        static Sprite neckerchief;
        /// <summary>
        /// Instances currently using the shared neckerchief sprite. The last one to go destroys it.
        /// </summary>
        static int users;
        readonly StringBuilder label = new StringBuilder(192);
        SpriteRenderer uniform;
        TextMesh debug;
        FarmRules rules;
        /// <summary>
        /// Invalid starting job, so the first Refresh always applies a colour.
        /// </summary>
        CatJob lastJob = (CatJob)(-1);
        bool ownsSprite;
        double lastDecision = -1;

        public void Initialize(HelperState cat, Transform billboard, CatRig rig, FarmRules farmRules, float height, bool painted = false)
        {
            rules = farmRules;
            // Cat Id 0 and painted cats get no neckerchief.
            if (cat.Id != 0 && !painted)
            {
                var work = new GameObject("Job neckerchief");
                // Rigged cats wear it on the chest bone. Others hang it on the billboard, scaled
                // by height.
                work.transform.SetParent(rig != null ? rig.Bone("chest") : billboard, false);
                work.transform.localPosition = rig != null ? new(0, .04f, -.015f) : new(0, height * .65f, -.03f);
                if (rig == null)
                {
                    work.transform.localScale = Vector3.one * height;
                }

                uniform = work.AddComponent<SpriteRenderer>();
                uniform.sprite = UniformSprite();
                uniform.sortingOrder = 55;
                users++;
                ownsSprite = true;
            }

            if (DebugEnabled)
            {
                var text = new GameObject("Brain debug (-brainDebug)");
                text.transform.SetParent(billboard, false);
                text.transform.localPosition = new(0, height + .24f, -.04f);
                debug = text.AddComponent<TextMesh>();
                debug.font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                debug.GetComponent<Renderer>().sharedMaterial = debug.font.material;
                debug.anchor = TextAnchor.LowerCenter;
                debug.alignment = TextAlignment.Center;
                debug.fontSize = 36;
                debug.characterSize = .018f;
                debug.color = new(.12f, .16f, .2f);
                debug.GetComponent<Renderer>().enabled = false;
            }

            Refresh(cat);
        }

        /// <summary>
        /// A 24x24 white triangle, tinted later through the renderer colour. Rows 3..19 widen by
        /// .65 px per row around centre 11.5. Row 3 covers x 11..12 and row 19 covers x 1..22. At
        /// 64 pixels per unit, the sprite spans .375 units.
        /// </summary>
        static Sprite UniformSprite()
        {
            if (neckerchief != null)
            {
                return neckerchief;
            }

            var image = new Texture2D(24, 24, TextureFormat.RGBA32, false)
            {
                name = "Procedural job neckerchief", filterMode = FilterMode.Point,
            };
            var pixels = new Color32[24 * 24];
            for (var y = 3; y < 20; y++)
            {
                var width = (y - 2) * .65f;
                for (var x = 0; x < 24; x++)
                {
                    if (Mathf.Abs(x - 11.5f) <= width)
                    {
                        pixels[y * 24 + x] = new(255, 255, 255, 255);
                    }
                }
            }

            image.SetPixels32(pixels);
            // Marks the texture no longer readable once uploaded.
            image.Apply(false, true);
            neckerchief = Sprite.Create(image, new(0, 0, 24, 24), new(.5f, .7f), 64);
            neckerchief.name = "Job neckerchief";
            return neckerchief;
        }

        /// <summary>
        /// Idle and any unlisted job map to white.
        /// </summary>
        public static string JobColor(CatJob job)
        {
            switch (job)
            {
                case CatJob.Farmer: return "#6FA35A";
                case CatJob.Woodcutter: return "#A0522D";
                case CatJob.Cook: return "#4F86C6";
                case CatJob.Carrier: return "#E8C547";
                case CatJob.Rancher: return "#F2EEE6";
                case CatJob.Builder: return "#C0392B";
                default: return "#FFFFFF";
            }
        }

        public void Refresh(HelperState cat)
        {
            var brain = cat.Brain;
            if (uniform)
            {
                // Hidden when accessories are off, when there is no brain, or when the cat is
                // idle.
                uniform.enabled = FarmUiSettings.Accessories && brain != null && brain.Job != CatJob.None;
            }

            if (brain == null)
            {
                return;
            }

            if (brain.Job != lastJob)
            {
                if (uniform) uniform.color = GreyboxMaterials.Hex(JobColor(brain.Job));
                lastJob = brain.Job;
                // A job change forces the readout to rebuild.
                lastDecision = -1;
            }

            // The text is only rebuilt when the next decision time changes, not every frame.
            if (debug == null || lastDecision == brain.NextDecision)
            {
                return;
            }

            lastDecision = brain.NextDecision;
            label.Clear();
            label.Append(brain.BodyClock).Append(" / ").Append(brain.Drive).Append(" | ")
                .Append(brain.Job).Append(" | last: ").Append(brain.LastNeuron ?? "-");
            if (brain.Scratch != null)
            {
                for (var i = 0; i < 3; i++)
                {
                    // Up to three top neuron indexes. A negative index is an empty slot. A
                    // probability of .1234 prints as 12.3%.
                    var index = brain.Scratch.Top[i];
                    if (index >= 0) label.Append('\n').Append(rules.Brain.Neurons[index].Id)
                        .Append(' ').Append((brain.Scratch.Probabilities[index] * 100).ToString("F1")).Append('%');
                }
            }

            debug.text = label.ToString();
        }

        public string DebugText => debug != null ? debug.text : null;

        /// <summary>
        /// Maps a reaction to an animation clip name. Any other reaction uses fallback.
        /// </summary>
        public static string Clip(string reaction, string fallback)
        {
            switch (reaction)
            {
                case "laugh":
                case "shake-off":
                case "little-dance":
                case "socialise":
                    return "wave";
                case "trip": return "trip";
                case "nap-on-job":
                case "sulk": return "sleep";
                case "grumble":
                case "grumble-mixed":
                case "kick-post":
                    return "bristle";
                case "dream-of-leaving":
                case "stretch-purr":
                case "yawn":
                case "play": case "play-in-rain": case "play-in-snow": case "chase-butterfly":
                    return "idle";
                default: return fallback;
            }
        }

        /// <summary>
        /// Reactions not listed leave the current expression as it is.
        /// </summary>
        public static void Expression(CatRig rig, string reaction)
        {
            switch (reaction)
            {
                case "grumble": case "grumble-mixed": case "kick-post": case "sulk":
                    rig.SetExpression("angry", "frown");
                    break;
                case "yawn":
                    rig.SetExpression("closed", "open");
                    break;
                case "laugh": case "stretch-purr": case "little-dance": case "play": case "chase-butterfly": case "socialise":
                    rig.SetExpression("happy", "smile");
                    break;
            }
        }

        void OnDestroy()
        {
            // Only instances that counted themselves release the sprite. The texture is taken
            // before the sprite is destroyed.
            if (!ownsSprite || --users != 0 || neckerchief == null)
            {
                return;
            }

            var image = neckerchief.texture;
            Destroy(neckerchief);
            Destroy(image);
            neckerchief = null;
        }
    }
}
