using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace LethalRPG
{
    /// <summary>
    /// Fits the HUD's item slots to the Inventory skill. The HUD's slot arrays are as long as the
    /// widest inventory in the lobby, so the game can select any slot a player has; the local
    /// player's slots show in rows of eight, centred on the game's own row, with further rows above
    /// it. Slots past the HUD's own are clones of its last slot.
    /// </summary>
    internal static class InventoryHud
    {
        private const int MinSlots = 4;
        private const int PerRow = 8;

        private static HUDManager hud;
        private static int own;                                   // the slots the HUD came with
        private static Vector2[] home = new Vector2[0];           // where the HUD's own frames sat
        private static readonly List<Image> made = new List<Image>();   // the frames cloned here
        private static int shown = -1;                            // the slot count last laid out
        private static int arranged = -1;                         // the array length last laid out

        /// <summary>
        /// Sizes the slot arrays to the widest inventory (at least 4) and shows the local player's
        /// slots. Runs with every stats pass, so it only lays the slots out again on a change.
        /// </summary>
        public static void Refresh(int maxSlots, int localSlots)
        {
            if (!Ensure()) return;
            Resize(Mathf.Max(MinSlots, maxSlots));
            Arrange(localSlots);
        }

        /// <summary>Grows the slot arrays before the game selects a slot past their end.</summary>
        public static void EnsureCapacity(int count)
        {
            if (!Ensure() || Length() >= count) return;
            Resize(count);
            // The new slots stay hidden until the next Refresh shows the local player's count.
            Arrange(shown);
        }

        private static int Length() => Mathf.Min(hud.itemSlotIconFrames.Length, hud.itemSlotIcons.Length);

        /// <summary>Takes up the current HUD, remembering its own slots. False while there is none.</summary>
        private static bool Ensure()
        {
            HUDManager current = HUDManager.Instance;
            if (current == null || current.itemSlotIconFrames == null || current.itemSlotIcons == null) return false;
            // The clones of an older HUD went away with it.
            if (current == hud) return true;

            int count = Mathf.Min(current.itemSlotIconFrames.Length, current.itemSlotIcons.Length);
            // A HUD without a slot has nothing to clone.
            if (count == 0) return false;
            hud = current;
            own = count;
            home = new Vector2[own];
            for (int i = 0; i < own; i++) home[i] = hud.itemSlotIconFrames[i].rectTransform.anchoredPosition;
            made.Clear();
            shown = -1;
            arranged = -1;
            return true;
        }

        /// <summary>
        /// Grows both arrays with clones, or drops clones from their end down to the count. The
        /// HUD's own slots, and slots another mod added, are never dropped.
        /// </summary>
        private static void Resize(int count)
        {
            Image[] frames = hud.itemSlotIconFrames;
            Image[] icons = hud.itemSlotIcons;
            int length = Length();
            if (length < count)
            {
                Array.Resize(ref frames, count);
                Array.Resize(ref icons, count);
                for (int i = length; i < count; i++) Clone(frames, icons, i);
            }
            else
            {
                while (length > count && length > own && made.Contains(frames[length - 1]))
                {
                    length--;
                    made.Remove(frames[length]);
                    UnityEngine.Object.Destroy(frames[length].gameObject);
                }
                if (length == frames.Length && length == icons.Length) return;
                Array.Resize(ref frames, length);
                Array.Resize(ref icons, length);
            }
            hud.itemSlotIconFrames = frames;
            hud.itemSlotIcons = icons;
        }

        /// <summary>A copy of the HUD's last own slot, frame and icon, next to it, with an empty icon.</summary>
        private static void Clone(Image[] frames, Image[] icons, int index)
        {
            Image frameTemplate = hud.itemSlotIconFrames[own - 1];
            Image iconTemplate = hud.itemSlotIcons[own - 1];
            GameObject copy = UnityEngine.Object.Instantiate(frameTemplate.gameObject, frameTemplate.transform.parent);
            copy.name = "LethalRPG Slot " + (index + 1);
            Image frame = copy.GetComponent<Image>();
            Image icon = null;
            // The icon sits inside its frame, so the copy carries one; children keep their names.
            foreach (Image image in copy.GetComponentsInChildren<Image>(true))
            {
                if (image != frame && image.name == iconTemplate.name)
                {
                    icon = image;
                    break;
                }
            }
            // An icon kept outside its frame is copied into the new frame, where the template's
            // sat relative to its own, so it moves with the frame.
            if (icon == null) icon = UnityEngine.Object.Instantiate(iconTemplate.gameObject, copy.transform, true).GetComponent<Image>();
            icon.enabled = false;
            frames[index] = frame;
            icons[index] = icon;
            made.Add(frame);
        }

        /// <summary>
        /// Shows the local player's slots: up to the HUD's own count they sit where the game put
        /// them, beyond it in rows of eight from the game's row upwards, each row centred on it.
        /// Cloned slots the local player does not have are hidden.
        /// </summary>
        private static void Arrange(int visible)
        {
            Image[] frames = hud.itemSlotIconFrames;
            if (visible == shown && frames.Length == arranged) return;
            shown = visible;
            arranged = frames.Length;

            int count = Mathf.Min(Mathf.Max(visible, own), frames.Length);
            // The step between the game's own frames; with only one, a quarter of a frame apart.
            float pitch = own > 1 ? home[1].x - home[0].x : frames[0].rectTransform.rect.width * 1.25f;
            float centre = (home[0].x + home[own - 1].x) / 2f;
            for (int i = 0; i < frames.Length; i++)
            {
                Image frame = frames[i];
                if (frame == null) continue;
                bool show = i < count;
                // The HUD's own frames are the game's to show and hide.
                if (i >= own && frame.gameObject.activeSelf != show) frame.gameObject.SetActive(show);
                if (!show) continue;
                if (count <= own)
                {
                    frame.rectTransform.anchoredPosition = home[i];
                    continue;
                }
                int row = i / PerRow;
                int inRow = Mathf.Min(PerRow, count - row * PerRow);
                frame.rectTransform.anchoredPosition = new Vector2(
                    centre + (i % PerRow - (inRow - 1) / 2f) * pitch,
                    home[0].y + row * Mathf.Abs(pitch));
            }
        }
    }
}
