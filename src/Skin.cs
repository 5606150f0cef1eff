/*
 * Gives the Storage window the look of the game's own wooden inventory panels. Window searches the
 * player inventory panel and its parent for the largest visible image whose sprite matches one of
 * the Art names. Names are tried in list order. It copies that image's sprite, colour and material
 * onto the window, or falls back to a plain dark brown. Find keeps a lazily built cache of every
 * loaded sprite by name. Card applies a translucent tint, reddish when dimmed.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Hoardkeeper
{
    internal static class Skin
    {
        /// <summary>
        /// Tried in order, so the first name that matches any image wins over the later ones.
        /// </summary>
        static readonly string[] Art =
        {
            "woodpanel_playerinventory",
            "woodpanel_info",
            "woodpanel_crafting"
        };

        static Dictionary<string, Sprite> _sprites;

        static Sprite Find(params string[] names)
        {
            // The cache is filled once, on first use, from all loaded sprites. When two sprites
            // share a name, the first one seen is kept.
            if (_sprites == null)
            {
                _sprites = new Dictionary<string, Sprite>();
                foreach (var s in Resources.FindObjectsOfTypeAll<Sprite>())
                    if (s != null && !_sprites.ContainsKey(s.name)) _sprites[s.name] = s;
            }
            foreach (var n in names)
                if (_sprites.TryGetValue(n, out var s)) return s;
            return null;
        }

        internal static void Window(InventoryGui gui, RectTransform panel, Image img)
        {
            Image src = null;
            Transform parent = gui.m_player != null ? gui.m_player.parent : null;
            foreach (var name in Art)
            {
                // The parent is searched before the panel itself. Images inside the Storage panel
                // are skipped so it cannot copy its own background.
                src = Biggest(parent, name, panel) ?? Biggest(gui.m_player, name, panel);
                if (src != null) break;
            }
            if (src != null)
            {
                img.sprite = src.sprite;
                img.type = src.type;
                img.fillCenter = true;
                img.color = src.color;
                img.material = src.material;
                img.pixelsPerUnitMultiplier = src.pixelsPerUnitMultiplier;
                Plugin.Log.LogInfo("Storage background: " + src.sprite.name + " from " + src.name);
            }
            else
            {
                Plugin.Log.LogInfo("Storage background: window art not found, plain colour");
                img.color = new Color(0.16f, 0.12f, 0.08f, 0.97f);
            }
        }

        /// <summary>
        /// Returns the image with the largest rect area whose sprite name contains the given text.
        /// Faint images (alpha below 0.5) and mask sprites are ignored. The comparison is strictly
        /// greater, so zero-area images are never chosen and ties keep the first one found.
        /// </summary>
        static Image Biggest(Transform root, string sprite, Transform skip)
        {
            if (root == null) return null;
            Image best = null;
            float bestArea = 0f;
            foreach (var img in root.GetComponentsInChildren<Image>(true))
            {
                if (img.sprite == null || img.color.a < 0.5f) continue;
                if (skip != null && img.transform.IsChildOf(skip)) continue;
                var name = img.sprite.name;
                if (name.IndexOf(sprite, StringComparison.OrdinalIgnoreCase) < 0) continue;
                if (name.IndexOf("mask", StringComparison.OrdinalIgnoreCase) >= 0) continue;
                var r = img.rectTransform.rect;
                if (r.width * r.height <= bestArea) continue;
                bestArea = r.width * r.height;
                best = img;
            }
            return best;
        }

        /// <summary>
        /// Dim cards get a dark red at 35% alpha; others get black at 25%.
        /// </summary>
        internal static void Card(Image img, bool dim)
        {
            img.color = dim ? new Color(0.30f, 0.06f, 0.03f, 0.35f) : new Color(0f, 0f, 0f, 0.25f);
        }
    }
}
