using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ValraVik.Character {
    [DisallowMultipleComponent]
    public sealed class CatRigState : MonoBehaviour {
        /// <summary>
        /// Animated values that RefreshState rounds to the nearest index into CatSlots.EyeStates,
        /// MouthStates and PropStates. Out-of-range values are clamped to the first or last entry.
        /// </summary>
        public float eyes;
        public float prop;
        public float mouth = 2f;
        /// <summary>
        /// At 0.5 or above the prop is shown, unless SetProp has set a manual prop.
        /// </summary>
        public float propVisible = 1f;
    }

    /// <summary>
    /// Editable, data-driven cat skeleton.
    /// </summary>
    [ExecuteAlways]
    [DisallowMultipleComponent]
    public sealed class CatRig : MonoBehaviour {
        [SerializeField] CatPartCatalog catalog;
        [SerializeField, TextArea] string appearanceJson;
        [SerializeField] CatFacing facing;
        [SerializeField] bool left;
        [SerializeField] Transform animationRoot;
        [SerializeField] List<SpriteRenderer> renderers = new();
        [SerializeField] List<SpriteRenderer> propLayers = new();
        readonly Transform[] sockets = new Transform[CatSlots.Sockets.Length];
        readonly Transform[] rests = new Transform[CatSlots.Sockets.Length];
        CatResolvedAppearance resolved;
        CatAppearance appearance;
        CatAnimationLibrary clips;
        string action = "idle";
        Animator animator;
        CatRigState state;
        string manualEyes, manualMouth, manualProp, displayedProp;
        CatFacing propFacing;
        Color? propTint, displayedTint;
        float phase;
        bool finished;

        public event Action Finished;
        public CatFacing Facing { get => facing; }
        public bool Left { get => left; }
        public CatAppearance Appearance { get => appearance; }
        public CatPartCatalog Catalog { get => catalog; }
        public Transform AnimationRoot { get => animationRoot; }
        public Animator Animator { get => animator; }
        public CatRigState State { get => state; }
        /// <summary>
        /// Created on first use. Build sets it to null so it is rebuilt from the new catalog.
        /// </summary>
        public CatAnimationLibrary Clips { get => clips ??= new CatAnimationLibrary(catalog == null ? null : catalog.AnimationController); }
        public string Action { get => action; }
        public bool IsFinished {
            get {
                var clip = Clips.Find(action)?.Facings[(int)facing];
                return finished || (clip != null && !clip.isLooping && NormalizedTime >= 1);
            }
        }
        public float NormalizedTime {
            get {
                if (animator == null || !animator.isInitialized) return phase;
                // During a cross-fade into this action's state, report the incoming clip's time
                // rather than the outgoing one.
                if (animator.IsInTransition(0) && animator.GetNextAnimatorStateInfo(0).IsName(StateName)) return animator.GetNextAnimatorStateInfo(0).normalizedTime;
                var info = animator.GetCurrentAnimatorStateInfo(0);
                return info.IsName(StateName) ? info.normalizedTime : phase;
            }
        }
        string StateName => action + "_" + facing.ToString().ToLowerInvariant();

        void OnEnable() {
            if (catalog == null || string.IsNullOrEmpty(appearanceJson)) return;
            appearance = CatAppearanceIO.FromJson(appearanceJson);
            EnsureSockets();
            Rebuild();
            if (Application.isPlaying) Play(action);
        }

        public void Build(CatAppearance value, CatPartCatalog parts) {
            if (parts == null) throw new ArgumentNullException(nameof(parts));
            appearance = (value ?? CatAppearance.Default()).Clone();
            catalog = parts;
            appearanceJson = CatAppearanceIO.ToJson(appearance);
            clips = null;
            EnsureSockets();
            Rebuild();
            // Keeps the current speed and phase, so rebuilding the appearance does not restart the
            // animation.
            if (Application.isPlaying) Play(action, animator.speed, NormalizedTime);
        }

        void EnsureSockets() {
            if (!TryGetComponent(out SortingGroup _)) gameObject.AddComponent<SortingGroup>();
            if (animationRoot == null) {
                animationRoot = transform.Find("root");
                if (animationRoot == null) { animationRoot = new GameObject("root").transform; animationRoot.SetParent(transform, false); }
            }
            sockets[0] = animationRoot;
            // Parents are looked up in sockets already filled, so CatSlots.Sockets must list every
            // parent before its children.
            for (var i = 1; i < sockets.Length; i++) {
                var name = CatSlots.Sockets[i];
                var parent = sockets[Array.IndexOf(CatSlots.Sockets, CatSlots.Parent(name))];
                // Each socket sits under a "_rest" transform that BindFacing sets to the rest
                // pose. Animation and ResetPose only touch the socket itself.
                var rest = parent.Find(name + "_rest");
                if (rest == null) { rest = new GameObject(name + "_rest").transform; rest.SetParent(parent, false); }
                rests[i] = rest;
                var socket = rest.Find(name);
                if (socket == null) { socket = new GameObject(name).transform; socket.SetParent(rest, false); }
                sockets[i] = socket;
            }
            animator = animationRoot.GetComponent<Animator>();
            if (animator == null) animator = animationRoot.gameObject.AddComponent<Animator>();
            if (animator.runtimeAnimatorController != catalog.AnimationController) animator.runtimeAnimatorController = catalog.AnimationController;
            // Keeps one-shot clips advancing while off screen, so Finished is still raised.
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            animator.applyRootMotion = false;
            state = animationRoot.GetComponent<CatRigState>();
            if (state == null) state = animationRoot.gameObject.AddComponent<CatRigState>();
        }

        public Transform Bone(string bone) {
            var index = Array.IndexOf(CatSlots.Sockets, bone);
            return index >= 0 ? sockets[index] : null;
        }

        /// <summary>Resets socket-relative overrides.</summary>
        public void ResetPose() {
            for (var i = 1; i < sockets.Length; i++) {
                if (sockets[i] == null) continue;
                sockets[i].localPosition = Vector3.zero;
                sockets[i].localRotation = Quaternion.identity;
                sockets[i].localScale = Vector3.one;
            }
        }

        public void Rebuild() {
            if (catalog == null || appearance == null) return;
            resolved = catalog.Resolve(appearance);
            BindFacing();
            RefreshState();
        }

        public void SetFacing(CatFacing value, bool left) {
            // Read the phase before changing facing, because StateName depends on facing.
            var ph = NormalizedTime; var changed = facing != value;
            facing = value; this.left = left;
            if (resolved == null) return;
            // Left-facing is drawn by mirroring the whole root on x.
            animationRoot.localScale = new Vector3(left ? -1 : 1, 1, 1);
            if (changed) {
                BindFacing();
                phase = ph;
                // Jump straight to the same phase in the new facing's state, with no cross-fade.
                if (animator.isInitialized && animator.runtimeAnimatorController != null && animator.HasState(0, Animator.StringToHash(StateName))) { animator.Play(StateName, 0, ph); animator.Update(0); }
            }
            RefreshState();
        }

        void BindFacing() {
            var rests = resolved.Facings[(int)facing].Rest;
            for (var i = 1; i < sockets.Length; i++) {
                var r = rests[CatSlots.Sockets[i]];
                this.rests[i].localPosition = new Vector3(r.Position.x, r.Position.y, 0);
                this.rests[i].localRotation = Quaternion.Euler(0, 0, r.Rotation);
                this.rests[i].localScale = new Vector3(r.Scale.x, r.Scale.y, 1);
            }
            animationRoot.localScale = new Vector3(left ? -1 : 1, 1, 1);

            var layers = resolved.Facings[(int)facing].Layers;
            for (var i = 0; i < layers.Count; i++) {
                // Renderers are reused across rebuilds and only added when more layers are needed.
                // The surplus is deactivated below.
                if (i == renderers.Count) renderers.Add(new GameObject("layer").AddComponent<SpriteRenderer>());
                var r = renderers[i];
                r.transform.SetParent(Bone(layers[i].Art.Socket), false); r.transform.localPosition = Vector3.zero; r.transform.localRotation = Quaternion.identity; r.transform.localScale = new Vector3(layers[i].Scale.x, layers[i].Scale.y, 1);
                r.sprite = layers[i].Art.Sprite; r.color = layers[i].Tint; r.sortingOrder = layers[i].Order; r.gameObject.SetActive(true);
            }
            for (var i = layers.Count; i < renderers.Count; i++) renderers[i].gameObject.SetActive(false);
            // A value no prop id should match. It forces the next RefreshState to rebind the prop
            // onto the new facing's layers.
            displayedProp = "\0";
        }

        public void Play(string actionId, float speed = 1, float phase = 0) {
            var clip = Clips.Find(actionId)?.Facings[(int)facing];
            if (clip == null) return;
            action = actionId; this.phase = Mathf.Max(0, phase); finished = false;
            animator.speed = Mathf.Max(0, speed);
            if (Application.isPlaying) {
                // A cross-fade needs an initialized animator, so the first play jumps directly to
                // the state.
                if (!animator.isInitialized) { animator.Rebind(); animator.Play(StateName, 0, this.phase); animator.Update(0); return; }
                // The offset is in seconds. For example, phase 0.5 on a 2 s clip starts at 1 s.
                animator.CrossFadeInFixedTime(StateName, .06f, 0, this.phase * clip.length);
                animator.Update(0);
            }
        }

        public void SetExpression(string eyes = null, string mouth = null) {
            if (eyes != null && Array.IndexOf(CatSlots.EyeStates, eyes) < 0) throw new ArgumentException("Unknown eyes expression.", nameof(eyes));
            if (mouth != null && Array.IndexOf(CatSlots.MouthStates, mouth) < 0) throw new ArgumentException("Unknown mouth expression.", nameof(mouth));
            // Calling with both null clears the manual overrides, so animated state takes over
            // again.
            if (eyes == null && mouth == null) { manualEyes = manualMouth = null; }
            else { if (eyes != null) manualEyes = eyes; if (mouth != null) manualMouth = mouth; }
            RefreshState();
        }

        public void SetProp(string propId, Color? tint = null) { manualProp = propId; propTint = tint; RefreshState(); }
        /// <summary>
        /// Raised once per Play, because Play clears finished.
        /// </summary>
        void LateUpdate() { RefreshState(); if (Application.isPlaying && !finished) { var clip = Clips.Find(action)?.Facings[(int)facing]; if (clip != null && !clip.isLooping && NormalizedTime >= 1) { finished = true; Finished?.Invoke(); } } }
        static string StateId(string[] list, float value) => list[Mathf.Clamp(Mathf.RoundToInt(value), 0, list.Length - 1)];

        public void RefreshState() {
            if (resolved == null || state == null) return;
            var eyes = manualEyes ?? StateId(CatSlots.EyeStates, state.eyes);
            var mouth = manualMouth ?? StateId(CatSlots.MouthStates, state.mouth);
            var layers = resolved.Facings[(int)facing].Layers;
            for (var i = 0; i < layers.Count; i++) {
                var layer = layers[i]; var variable = layer.Art.State;
                // A layer tied to an expression state is shown only when that state matches.
                // Eyes-socket layers compare against eyes, and all others against mouth.
                renderers[i].enabled = !layer.Hidden && (string.IsNullOrEmpty(variable) || (layer.Art.Socket == "eyes" ? variable == eyes : variable == mouth));
            }
            var prop = manualProp ?? StateId(CatSlots.PropStates, state.prop);
            // Rebind only when the prop id, facing or tint changed.
            if (displayedProp != prop || propFacing != facing || displayedTint != propTint) BindProp(prop);
            // A manual prop of "" hides the prop. Layers left without a sprite stay disabled.
            for (var i = 0; i < propLayers.Count; i++) propLayers[i].enabled = (manualProp != null ? !string.IsNullOrEmpty(manualProp) : state.propVisible >= .5f) && propLayers[i].sprite != null;
        }

        void BindProp(string id) {
            displayedProp = id; propFacing = facing; displayedTint = propTint;
            // Clear every layer first so that layers unused by the new prop keep a null sprite and
            // are hidden.
            for (var i = 0; i < propLayers.Count; i++) propLayers[i].sprite = null;
            if (string.IsNullOrEmpty(id)) return;
            var option = catalog.GetOption("prop", id); if (option == null) return;
            var count = 0;
            foreach (var art in option.Art) if (art.Facing == facing) {
                if (count == propLayers.Count) { var r = new GameObject("propLayer").AddComponent<SpriteRenderer>(); r.transform.SetParent(Bone("prop"), false); propLayers.Add(r); }
                var layer = propLayers[count++];
                layer.sprite = art.Sprite;
                // Ink lines always stay white. Other art uses the requested tint, or a green
                // default for the "crop" channel, or its fixed tint.
                layer.color = art.Layer == "ink" ? Color.white : propTint ?? (art.Channel == "crop" ? new Color(.49f, .76f, .24f) : art.FixedTint);
                // The rig rule's order, defaulting to 25, is scaled by 100 and ink is placed on
                // top. For example, 25 gives 2500 for fill and 2520 for ink.
                layer.sortingOrder = (catalog.Rig?.Rule(facing, "prop")?.order ?? 25) * 100 + (art.Layer == "ink" ? 20 : 0);
            }
        }
    }
}
