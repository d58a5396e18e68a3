/*
 * Supplies the egg visuals: card art, projectile sprites and a yolk particle burst, all sharing
 * one cached sprite. That sprite is built once, on first use. It comes from a PNG in the plugin
 * folder when that file loads, and is otherwise drawn pixel by pixel in code. The card art holder
 * is also created once and then reused, so repeated calls never duplicate it.
 */
using System.IO;
using BepInEx;
using UnityEngine;

namespace HuevitoRey
{
    /// <summary>Huevo atado directamente desde PNG, sin depender de una ruta de build.</summary>
    internal static class EggArt
    {
        /// <summary>
        /// Lazily filled by EggSprite; once set, the PNG file is never read again.
        /// </summary>
        private static Sprite? _eggSprite;
        /// <summary>
        /// Cached so every call to CreateCardArt returns the same hidden holder.
        /// </summary>
        private static GameObject? _cardArt;

        /// <summary>
        /// Builds an inactive sprite holder kept across scene loads; only the first call creates
        /// it, and later calls return the cached object.
        /// </summary>
        public static GameObject CreateCardArt()
        {
            if (_cardArt != null) return _cardArt;

            var holder = new GameObject("HuevitoReyCardArt");
            var renderer = holder.AddComponent<SpriteRenderer>();
            renderer.sprite = EggSprite;
            holder.transform.localScale = new Vector3(1.35f, 1.35f, 1f);
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
            _cardArt = holder;
            return _cardArt;
        }

        /// <summary>
        /// Recolors every SpriteRenderer, including inactive children, and multiplies the current
        /// scale, so painting the same projectile twice compounds the size.
        /// </summary>
        public static void PaintProjectileAsEgg(GameObject projectile)
        {
            var renderers = projectile.GetComponentsInChildren<SpriteRenderer>(true);
            foreach (var renderer in renderers)
            {
                renderer.sprite = EggSprite;
                renderer.color = Color.white;
            }
            // With a multiplier of 1 the scale grows by 1.35; with 2 it grows by 2.7.
            projectile.transform.localScale *= 1.35f * ChaosDirector.ProjectileScaleMultiplier;
        }

        /// <summary>
        /// One-shot effect that emits 18 particles at once rather than running a continuous
        /// emitter.
        /// </summary>
        public static void SpawnYolkBurst(Vector3 position)
        {
            var go = new GameObject("HuevitoRey_Yema");
            go.transform.position = position;
            var ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.startColor = new Color(1f, 0.72f, 0.05f, 1f);
            main.startLifetime = 0.65f;
            main.startSpeed = 4f;
            main.startSize = 0.16f;
            var emission = ps.emission;
            // A zero rate stops ongoing emission, so only the particles from Emit appear.
            emission.rateOverTime = 0f;
            ps.Emit(18);
            // Destroyed at 1.1 s, after the 0.65 s particle lifetime has run out.
            Object.Destroy(go, 1.1f);
        }

        /// <summary>
        /// Cached sprite that prefers the PNG at PluginPath/HuevitoRey/huevito-rey.png; if the file
        /// is absent or fails to decode, it falls back to the procedural egg.
        /// </summary>
        private static Sprite EggSprite
        {
            get
            {
                if (_eggSprite != null) return _eggSprite;

                var path = Path.Combine(Paths.PluginPath, "HuevitoRey", "huevito-rey.png");
                if (File.Exists(path))
                {
                    var attached = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    // LoadImage resizes the 2x2 placeholder to the image's real size, so the Rect
                    // below reads width and height after loading.
                    if (attached.LoadImage(File.ReadAllBytes(path)))
                    {
                        attached.name = "HuevitoRey_AttachedImage";
                        attached.filterMode = FilterMode.Bilinear;
                        _eggSprite = Sprite.Create(attached, new Rect(0, 0, attached.width, attached.height), new Vector2(0.5f, 0.5f), 256f);
                        _eggSprite.name = "HuevitoRey_AttachedSprite";
                        return _eggSprite;
                    }
                    // A failed decode frees the texture and falls through to drawing.
                    Object.Destroy(attached);
                }

                int w = 32, h = 40;
                Texture2D tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                tex.name = "HuevitoRey_EggTexture";
                tex.filterMode = FilterMode.Point;
                tex.wrapMode = TextureWrapMode.Clamp;
                // Pixels are row-major, index y*w+x, starting fully transparent.
                var px = new Color32[w * h];
                for (int i = 0; i < px.Length; i++) px[i] = new Color32(0, 0, 0, 0);

                // For each row from 2 to 37 the radius grows from 10 to 14 and the centre bulges
                // sideways. At y=20, n=0.5, so rx=12, cx=17.5 and cream=236.
                for (int y = 2; y < 38; y++)
                {
                    float n = (y - 2f) / 36f;
                    float rx = Mathf.Lerp(10f, 14f, n);
                    float cx = 16f + Mathf.Sin(n * Mathf.PI) * 1.5f;
                    float cy = 20f;
                    for (int x = 0; x < w; x++)
                    {
                        float dist = Vector2.Distance(new Vector2(x, y), new Vector2(cx, cy));
                        if (dist <= rx)
                        {
                            byte cream = (byte)Mathf.Clamp(246f - n * 20f, 210f, 246f);
                            px[y * w + x] = new Color32(cream, cream, 220, 255);
                        }
                    }
                }

                // Una yema amarilla discreta. Que sea huevo, no una bandera rumana indignada.
                for (int y = 14; y <= 23; y++)
                {
                    for (int x = 11; x <= 20; x++)
                    {
                        if (Vector2.Distance(new Vector2(x, y), new Vector2(15.5f, 18.5f)) <= 5f)
                            px[y * w + x] = new Color32(255, 177, 22, 255);
                    }
                }
                // Four dark single pixels sit outside the yolk disc, in rows 13 and 10.
                px[13 * w + 12] = new Color32(35, 25, 25, 255);
                px[13 * w + 19] = new Color32(35, 25, 25, 255);
                px[10 * w + 14] = new Color32(35, 25, 25, 255);
                px[10 * w + 17] = new Color32(35, 25, 25, 255);
                tex.SetPixels32(px);
                tex.Apply();

                // At 32 pixels per unit, the 32x40 texture spans one unit wide, the same scale as
                // a 256 px PNG at 256.
                _eggSprite = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), 32f);
                _eggSprite.name = "HuevitoRey_EggSprite";
                return _eggSprite;
            }
        }
    }
}
