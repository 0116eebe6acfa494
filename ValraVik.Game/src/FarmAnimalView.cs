using System.IO;
using ValraVik.Core;
using UnityEngine;

namespace ValraVik.Game
{
    /// <summary>
    /// Shows one animal as a painted sprite card when a runtime material loads, and as a tinted
    /// sphere otherwise. Its emote bubble sits on a child object that is turned to face the camera.
    /// </summary>
    public sealed class FarmAnimalView
    {
        readonly PaintedCard card;
        readonly GameObject fallback;
        readonly Transform bubblePlane;
        readonly CatEmoteBubble emote;
        /// <summary>
        /// Cast from -1 so the first Refresh finds a different activity and runs the reset branch,
        /// as long as no AnimalActivity member is -1.
        /// </summary>
        AnimalActivity activity = (AnimalActivity)(-1);
        double seconds;
        float needTimer;
        PaintedAnimalClip selectedClip;
        string selectedSpecies, selectedMotion, selectedFacing;
        bool selectedAdult;
        public GameObject Root { get; }

        public FarmAnimalView(Transform parent, AnimalState animal, GreyboxMaterials materials, CatViewAssets assets)
        {
            Root = new GameObject("Animal " + animal.Id);
            Root.transform.SetParent(parent, false);
            Material source = PaintedCatLibrary.LoadRuntime()?.Material;
            // When no material loads, card stays null and Refresh always shows the fallback
            // sphere.
            if (source != null) card = PaintedCard.Create(Root.transform, "Painted animal", source);
            fallback = materials.Primitive("Animal fallback", PrimitiveType.Sphere, Root.transform,
                Vector3.up * 0.16f, new Vector3(.30f, .32f, .24f), animal.Species == "pig" ? "#DEA8A0" : animal.Species == "cow" ? "#BCAB91" : animal.Species == "duck" ? "#DCE7D6" : animal.Species == "quail" ? "#B99A6B" : animal.Species == "sheep" ? "#EFE7D6" : "#E9D6A5", .8f);
            PaintedContactShadow.Create(Root.transform, Root.transform.position + Vector3.up * .008f, .30f, .20f);
            bubblePlane = new GameObject("Animal emotes").transform;
            bubblePlane.SetParent(Root.transform, false);
            float scale = animal.Species == "hen" || animal.Species == "quail" ? .34f : animal.Species == "duck" ? .40f : animal.Species == "sheep" ? .60f : .55f;
            emote = CatEmoteBubble.Create(bubblePlane, scale, assets.Grumpy);
            // Offsets each animal's first need check by its id. For example, id 25 starts at 1
            // second, so animals don't all check on the same frame.
            needTimer = animal.Id % 12;
        }

        public void Refresh(AnimalState animal, FarmRules rules, IslandView islands, float dt, float speed)
        {
            Root.transform.localPosition = GridPresentation.AtHeight(rules.Grid.ToWorld(animal.Position), .01f);
            bool visible = PaintedAnimalLibrary.Visible(rules.AnimalsEnabled, animal.Activity) && islands.Visible(Root.transform.localPosition);
            Root.SetActive(visible);
            Camera camera = Camera.main;
            if (camera != null) bubblePlane.rotation = camera.transform.rotation;
            if (activity != animal.Activity)
            {
                activity = animal.Activity;
                seconds = 0;
                // Entering Trapped shows a sulk bubble. Any other new activity passes null
                // instead.
                emote.Show(activity == AnimalActivity.Carried ? EmoteId.Sulk : (EmoteId?)null,
                    activity == AnimalActivity.Carried);
            }
            // Speed is clamped at zero, so a negative speed freezes the animation rather than
            // running it backwards.
            seconds += dt * Mathf.Max(0f, speed);
            var facing = PaintedAnimalLibrary.Facing(animal.Facing, camera != null ? camera.transform.eulerAngles.y : 0f);
            string clip = PaintedAnimalLibrary.ClipFor(activity);
            string resolvedFacing = activity == AnimalActivity.Carried ? "front" : facing.Facing;
            // The clip is resolved again only when species, age, motion or facing changes. A null
            // result stays cached until one of these changes.
            if (selectedSpecies != animal.Species || selectedAdult != animal.Adult ||
                selectedMotion != clip || selectedFacing != resolvedFacing)
            {
                selectedSpecies = animal.Species; selectedAdult = animal.Adult;
                selectedMotion = clip; selectedFacing = resolvedFacing;
                selectedClip = PaintedAnimalLibrary.LoadRuntime()?.Resolve(animal.Species, animal.Adult, clip, resolvedFacing);
            }
            PaintedAnimalClip asset = selectedClip;
            bool paintedVisible = card != null && asset?.Sprites != null;
            fallback.SetActive(!paintedVisible);
            if (card != null) card.gameObject.SetActive(paintedVisible);
            if (paintedVisible)
            {
                // Trapped clips never loop, whatever the asset says.
                int index = PaintedCatPlayback.FrameIndex(seconds, asset.Fps, asset.Frames,
                    activity != AnimalActivity.Carried && asset.Loop);
                card.ShowReference(asset.Sprites[index], 1);
                // Only side-facing sprites get mirrored.
                card.Renderer.flipX = asset.Facing == "side" && facing.Mirrored && activity != AnimalActivity.Carried;
            }

            needTimer += dt;
            // The timer resets even when the animal is fed, so the next check waits a full
            // interval.
            if (needTimer >= CatEmotes.NeedInterval(animal.Id) && !emote.Visible &&
                activity != AnimalActivity.Carried)
            {
                needTimer = 0;
                if (animal.Hunger < rules.Animals.FedAbove)
                    emote.Show(EmoteId.Hungry);
            }
            emote.Tick(dt, !visible || activity == AnimalActivity.Sleep);
        }
    }
}
