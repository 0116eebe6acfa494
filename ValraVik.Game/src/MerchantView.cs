using System;
using System.Linq;
using ValraVik.Character;
using ValraVik.Core;
using UnityEngine;

namespace ValraVik.Game
{
    public sealed class MerchantView : MonoBehaviour
    {
        const float ShopEaseSeconds = 0.4f;

        PaintedPropLibrary props;
        PaintedCatLibrary cats;
        PaintedCard shop;
        PaintedCard cat;
        PaintedCatClip walk;
        PaintedCatClip sell;
        GameObject fallback;
        Renderer box;
        Material brown;
        double animationTime;
        float shopEase;
        MerchantPhase? shownPhase;
        Vec2 previousPosition;
        Vec2 travelDirection;
        MerchantState observed;

        public static MerchantView Create(Transform parent)
        {
            var fair = new GameObject("Visiting merchant");
            var view = fair.AddComponent<MerchantView>();
            fair.transform.SetParent(parent, false);
            view.Build();
            // Starts hidden until Refresh receives a merchant.
            fair.SetActive(false);
            return view;
        }

        void Build()
        {
            props = PaintedPropLibrary.LoadRuntime();
            if (props != null)
            {
                shop = PaintedCard.Create(transform, "Merchant shop", props.Material);
            }

            fallback = GameObject.CreatePrimitive(PrimitiveType.Cube);
            fallback.name = "Fallback shop box";
            fallback.transform.SetParent(transform, false);
            fallback.transform.localScale = new Vector3(1f, 0.44f, 0.5f);
            // The collider is disabled, so Hit picks the fallback box through its renderer bounds
            // instead.
            var collider = fallback.GetComponent<Collider>();
            collider.enabled = false;
            GreyboxMaterials.Release(collider);

            brown = new Material(Shader.Find("Universal Render Pipeline/Unlit")
                ?? Shader.Find("Unlit/Color"));
            brown.color = new Color(0.42f, 0.24f, 0.1f);
            box = fallback.GetComponent<Renderer>();
            box.sharedMaterial = brown;

            cats = PaintedCatLibrary.LoadRuntime();
            walk = cats?.Clips.FirstOrDefault(c => c.Clip == "merchant_walk" &&
                c.View == CatFacing.Side && !c.Overall);
            sell = cats?.Clips.FirstOrDefault(c => c.Clip == "merchant_sell" &&
                c.View == CatFacing.Back && !c.Overall);
            // The cat card exists only when both clips have every frame. Refresh relies on this
            // when it indexes clip.Sprites[frame].
            if (Ready(walk) && Ready(sell))
            {
                cat = PaintedCard.Create(transform, "Merchant cat", cats.Material);
            }
        }

        static bool Ready(PaintedCatClip clip)
        {
            return clip?.Sprites != null && clip.Sprites.Length == clip.Frames &&
                clip.Sprites.All(s => s != null);
        }

        public void Refresh(MerchantState merchant, GridRules grid, IslandView islands,
            float dt, float speed)
        {
            gameObject.SetActive(merchant != null);
            if (merchant == null)
            {
                shownPhase = null;
                shopEase = 0f;
                return;
            }

            var selling = merchant.Phase == MerchantPhase.Open;
            var sprite = props?.Building("merchant_shop", "open");
            var hasShop = sprite?.Sprite != null;
            var width = hasShop ? sprite.WorldWidth : 1.3f;
            var anchor = grid.ToWorld(merchant.Position).AtHeight(0.015f);
            var travelTarget = merchant.Phase == MerchantPhase.Leaving
                ? merchant.Entry : merchant.Parked;
            var movement = merchant.Position - previousPosition;
            // On a new merchant or a new phase there is no usable movement yet, so facing comes
            // from the target. Otherwise it follows actual movement and keeps the last direction
            // while standing still, so the sprite does not snap.
            if (!ReferenceEquals(observed, merchant) ||
                shownPhase != merchant.Phase)
            {
                travelDirection = (travelTarget - merchant.Position).Normalized();
            }
            else if (movement.Length() > 0.00001f)
            {
                travelDirection = movement.Normalized();
            }

            var travel = travelDirection;
            previousPosition = merchant.Position;
            observed = merchant;
            var facingLeft = travel.X < 0f;
            // Eases toward 1 while Open and reaches it in 0.4 s of game time, scaled by speed.
            shopEase = Mathf.MoveTowards(shopEase, selling ? 1f : 0f,
                Math.Max(0f, dt * speed) / ShopEaseSeconds);
            var awake = shopEase > 0.0005f;
            var visible = awake && islands.Visible(anchor);

            if (shop != null)
            {
                shop.gameObject.SetActive(visible && hasShop);
                if (hasShop && visible)
                {
                    shop.transform.localPosition = anchor;
                    shop.Show(sprite);
                    shop.Deform(shopEase, shopEase);
                    shop.SetAlpha(shopEase);
                }
            }

            fallback.SetActive(awake && !hasShop && islands.Visible(anchor));
            if (fallback.activeSelf)
            {
                fallback.transform.localPosition = anchor + new Vector3(0f, 0.22f, 0f);
            }

            if (cat != null)
            {
                // While selling, the cat stands beside the stall at 0.58 of its width. Without a
                // shop sprite the width is 1.3.
                var position = selling ? anchor + new Vector3(width * 0.58f, 0f, -0.08f) : anchor;
                cat.gameObject.SetActive(islands.Visible(position));
                cat.transform.localPosition = position;
                if (shownPhase != merchant.Phase)
                {
                    animationTime = 0.0;
                }

                var clip = selling ? sell : walk;
                var frame = PaintedCatPlayback.FrameIndex(animationTime, clip.Fps, clip.Frames, clip.Loop);
                cat.ShowReference(clip.Sprites[frame], 0.56f);
                // Only the walk clip flips. The sell clip uses the back view.
                cat.Renderer.flipX = !selling && facingLeft;
            }

            // Advanced after drawing, so a phase change always shows frame 0 first.
            animationTime += Math.Max(0f, dt * speed);
            shownPhase = merchant.Phase;
        }

        static bool HitCard(PaintedCard card, Ray ray)
        {
            if (card == null || !card.gameObject.activeInHierarchy ||
                card.Renderer.sprite == null)
            {
                return false;
            }

            var t = card.Renderer.transform;
            // A ray parallel to the card, or one that meets its plane behind the origin, misses.
            if (!new Plane(t.forward, t.position).Raycast(ray, out var distance))
            {
                return false;
            }

            var local = t.InverseTransformPoint(ray.GetPoint(distance));
            var bounds = card.Renderer.sprite.bounds;
            return local.x >= bounds.min.x && local.x <= bounds.max.x &&
                local.y >= bounds.min.y && local.y <= bounds.max.y;
        }

        public bool Hit(Ray ray)
        {
            return gameObject.activeInHierarchy &&
                (HitCard(shop, ray) || HitCard(cat, ray) ||
                (fallback.activeInHierarchy && box.bounds.IntersectRay(ray)));
        }

        void OnDestroy()
        {
            if (brown != null)
            {
                GreyboxMaterials.Release(brown);
            }
        }
    }
}
