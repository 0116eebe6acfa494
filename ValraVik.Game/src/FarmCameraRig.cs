using System;
using ValraVik.Core;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ValraVik.Game
{
    /// <summary>
    /// The farm scene's camera. It orbits a focus point on the ground at a fixed pitch: in game
    /// view the zoom runs from a close-up to the whole island, in desktop view it always fits the
    /// developed island. It also turns a screen point into the ground point under it.
    /// </summary>
    public sealed class FarmCameraRig
    {
        const float GamePitch = 50f, DesktopPitch = 35f, FieldOfView = 30f;
        /// <summary>Zoom 0 stands this far from the focus; zoom 1 fits the whole island.</summary>
        const float Near = 4f;
        /// <summary>Fitted points keep this much room to the screen edge.</summary>
        const float Margin = 1.1f;
        const float DefaultZoom = .45f;
        /// <summary>The ground the island stands on, y = 0 in world space (GridPresentation.AtHeight).</summary>
        static readonly Plane Ground = new(Vector3.up, Vector3.zero);

        readonly FarmRules rules;
        FarmViewMode mode;
        HelperState follow;
        Bounds? garden;
        Bounds full, desktop;
        Vector3[] fullPoints, desktopPoints;
        Vector2[] outline;
        Vector3 groundCentre;
        Vector2 hudFree = new(.5f, .5f);
        Vector3 focus, focusTarget;
        float shownYaw, pitch = GamePitch, distance = Near;
        bool homed;

        public Camera Camera { get; }
        /// <summary>The current distance from the camera to its focus.</summary>
        public float Distance => distance;
        public float Yaw { get; private set; }
        public float Zoom { get; private set; } = DefaultZoom;
        public bool IsFollowing => follow != null;

        public FarmCameraRig(FarmRules rules)
        {
            this.rules = rules;
            var go = new GameObject("Farm camera") { tag = "MainCamera" };
            Camera = go.AddComponent<Camera>();
            Camera.fieldOfView = FieldOfView;
            Camera.nearClipPlane = .1f;
            Camera.farClipPlane = 500f;
        }

        /// <summary>Pans to a point on the ground, kept on the island.</summary>
        public void FocusOn(Vector3 point) { follow = null; garden = null; focusTarget = OnGround(point); }
        /// <summary>Looks straight at a point at once, even one off the island.</summary>
        public void LookAt(Vector3 point) { follow = null; garden = null; focus = focusTarget = new Vector3(point.x, 0f, point.z); }
        public void Follow(HelperState helper) { follow = helper; garden = null; }
        public void StopFollow() => follow = null;
        public void Showcase(float yaw, float zoom) { Yaw = yaw; Zoom = Mathf.Clamp01(zoom); garden = null; }
        /// <summary>Frames the given box at once and holds it until the next view or showcase.</summary>
        public void SnapGarden(Bounds bounds) { garden = bounds; Frame(0f, true); }
        public void SetBounds(Bounds full, Bounds desktop) { this.full = full; this.desktop = desktop; }
        /// <summary>The first points after a start or Reset bring the focus home to the house.</summary>
        public void SetFramePoints(Vector3[] full, Vector3[] desktop, Vector3 house)
        {
            fullPoints = full; desktopPoints = desktop;
            if (homed) return;
            homed = true;
            focus = focusTarget = new Vector3(house.x, 0f, house.z);
        }
        /// <summary>The island's outline keeps the focus on the ground; the centre lies inside it.</summary>
        public void SetGround(Vector2[] outline, Vector3 centre) { this.outline = outline; groundCentre = centre; }
        /// <summary>The centre of the screen area the HUD leaves free, in fractions from the top left.</summary>
        public void SetHudFreeArea(Vector2 fraction) => hudFree = fraction;
        /// <summary>The move between views eases in Frame unless that frame is snapped.</summary>
        public void SetView(FarmViewMode mode, bool snap) { this.mode = mode; garden = null; }

        public void Reset()
        {
            follow = null; garden = null; homed = false;
            Yaw = 0f; Zoom = DefaultZoom;
        }

        /// <summary>
        /// The player's camera controls in game view: the wheel zooms, WASD or the arrows and a
        /// middle-button drag pan. Panning lets go of a followed cat.
        /// </summary>
        public void Update(float dt, bool overHud)
        {
            if (mode != FarmViewMode.Game) return;
            var mouse = Mouse.current;
            var keyboard = Keyboard.current;
            if (mouse != null && !overHud)
            {
                var scroll = mouse.scroll.ReadValue().y;
                if (scroll != 0f) { Zoom = Mathf.Clamp01(Zoom - Mathf.Sign(scroll) * .08f); garden = null; }
            }
            var pan = Vector3.zero;
            if (keyboard != null && Application.isFocused)
            {
                var x = (keyboard[Key.D].isPressed || keyboard[Key.RightArrow].isPressed ? 1f : 0f) - (keyboard[Key.A].isPressed || keyboard[Key.LeftArrow].isPressed ? 1f : 0f);
                var z = (keyboard[Key.W].isPressed || keyboard[Key.UpArrow].isPressed ? 1f : 0f) - (keyboard[Key.S].isPressed || keyboard[Key.DownArrow].isPressed ? 1f : 0f);
                // Half the camera distance per second, along the ground as the camera faces it.
                pan = Quaternion.Euler(0f, Yaw, 0f) * new Vector3(x, 0f, z) * (distance * .5f * dt);
            }
            if (mouse != null && mouse.middleButton.isPressed && !overHud)
            {
                var at = mouse.position.ReadValue();
                // The ground under the pointer stays under it.
                if (GroundPoint(at - mouse.delta.ReadValue(), out var from) && GroundPoint(at, out var to)) pan += from - to;
            }
            if (pan == Vector3.zero) return;
            follow = null; garden = null;
            focusTarget = OnGround(focusTarget + pan);
        }

        /// <summary>
        /// Moves the camera toward what it should show, easing by dt, or jumps there when snapped.
        /// </summary>
        public void Frame(float dt, bool snap)
        {
            Vector3 target;
            float wanted, wantedPitch;
            if (garden.HasValue)
            {
                var box = garden.Value;
                target = box.center;
                wantedPitch = GamePitch;
                wanted = Fit(Corners(box), target, Quaternion.Euler(wantedPitch, Yaw, 0f));
            }
            else if (mode == FarmViewMode.Desktop)
            {
                target = new Vector3(desktop.center.x, 0f, desktop.center.z);
                wantedPitch = DesktopPitch;
                wanted = Fit(desktopPoints ?? Corners(desktop), target, Quaternion.Euler(wantedPitch, Yaw, 0f));
            }
            else
            {
                if (follow != null) focusTarget = GridPresentation.AtHeight(rules.Grid.ToWorld(follow.Position), 0f);
                target = focusTarget;
                wantedPitch = GamePitch;
                // The zoom steps evenly in ratio, from Near to the distance that fits the island.
                var far = Math.Max(Near, Fit(fullPoints ?? Corners(full), new Vector3(full.center.x, 0f, full.center.z), Quaternion.Euler(wantedPitch, Yaw, 0f)));
                wanted = Near * Mathf.Pow(far / Near, Zoom);
            }
            // Eases about 5 times a second toward the target, whatever the frame rate.
            var t = snap ? 1f : 1f - Mathf.Exp(-5f * dt);
            focus = Vector3.Lerp(focus, target, t);
            distance = Mathf.Lerp(distance, wanted, t);
            pitch = Mathf.Lerp(pitch, wantedPitch, t);
            shownYaw += Mathf.DeltaAngle(shownYaw, Yaw) * t;
            Place();
        }

        void Place()
        {
            var rotation = Quaternion.Euler(pitch, shownYaw, 0f);
            var tanV = Mathf.Tan(FieldOfView * .5f * Mathf.Deg2Rad);
            // Moves the camera sideways so the focus sits at the centre of the HUD-free area.
            // For example, a free centre at (0.6, 0.5) puts the focus a tenth of the width right.
            var u = hudFree.x - .5f;
            var v = .5f - hudFree.y;
            var shift = rotation * new Vector3(-2f * u * distance * tanV * Camera.aspect, -2f * v * distance * tanV, 0f);
            Camera.transform.rotation = rotation;
            Camera.transform.position = focus - rotation * Vector3.forward * distance + shift;
        }

        /// <summary>
        /// The distance from the centre at which every point fits the view: a point beside the
        /// centre needs |x| / tan(half width) minus how far it lies toward the camera's front.
        /// </summary>
        float Fit(Vector3[] points, Vector3 centre, Quaternion rotation)
        {
            var tanV = Mathf.Tan(FieldOfView * .5f * Mathf.Deg2Rad) / Margin;
            var tanH = tanV * Camera.aspect;
            var right = rotation * Vector3.right;
            var up = rotation * Vector3.up;
            var forward = rotation * Vector3.forward;
            var best = 0f;
            foreach (var point in points)
            {
                var d = point - centre;
                var depth = Vector3.Dot(d, forward);
                best = Math.Max(best, Math.Max(Mathf.Abs(Vector3.Dot(d, right)) / tanH, Mathf.Abs(Vector3.Dot(d, up)) / tanV) - depth);
            }
            return Math.Max(Near * .5f, best);
        }

        static Vector3[] Corners(Bounds b)
        {
            var corners = new Vector3[8];
            // The three low bits of i choose min or max on X, Y and Z.
            for (var i = 0; i < 8; i++)
                corners[i] = new Vector3((i & 1) == 0 ? b.min.x : b.max.x, (i & 2) == 0 ? b.min.y : b.max.y, (i & 4) == 0 ? b.min.z : b.max.z);
            return corners;
        }

        /// <summary>
        /// A point off the island is pulled back toward the ground centre until it lies on the
        /// island's edge.
        /// </summary>
        Vector3 OnGround(Vector3 point)
        {
            point.y = 0f;
            if (outline == null || outline.Length < 3 || IslandBuilder.Contains(outline, new Vector2(point.x, point.z))) return point;
            var inside = new Vector3(groundCentre.x, 0f, groundCentre.z);
            var outside = point;
            // Twelve halvings find the edge to a 4096th of the distance.
            for (var i = 0; i < 12; i++)
            {
                var middle = (inside + outside) * .5f;
                if (IslandBuilder.Contains(outline, new Vector2(middle.x, middle.z))) inside = middle; else outside = middle;
            }
            return inside;
        }

        /// <summary>The point on the ground under a screen point; false when the ray misses it.</summary>
        public bool GroundPoint(Vector2 screen, out Vector3 ground)
        {
            var ray = Camera.ScreenPointToRay(screen);
            if (Ground.Raycast(ray, out var enter)) { ground = ray.GetPoint(enter); return true; }
            ground = default;
            return false;
        }

        /// <summary>
        /// The box of ground the screen shows, widened by margin on each side. A screen corner above
        /// the horizon counts as ground at the far clip distance.
        /// </summary>
        public Bounds VisibleGround(float margin)
        {
            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            for (var i = 0; i < 4; i++)
            {
                var ray = Camera.ScreenPointToRay(new Vector3((i & 1) * Screen.width, (i >> 1) * Screen.height, 0f));
                var p = Ground.Raycast(ray, out var enter) && enter < Camera.farClipPlane ? ray.GetPoint(enter) : ray.GetPoint(Camera.farClipPlane);
                minX = Math.Min(minX, p.x); maxX = Math.Max(maxX, p.x);
                minZ = Math.Min(minZ, p.z); maxZ = Math.Max(maxZ, p.z);
            }
            var bounds = new Bounds();
            bounds.SetMinMax(new Vector3(minX - margin, -1f, minZ - margin), new Vector3(maxX + margin, 10f, maxZ + margin));
            return bounds;
        }
    }
}
