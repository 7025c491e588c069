using System;
using TMPro;
using UnityEngine;

namespace LethalRPG
{
    /// <summary>
    /// One status line drawn on the in-game HUD, a copy of the HUD's own weight counter placed below it,
    /// so it takes its look and position from the game.
    /// </summary>
    internal sealed class HudLine
    {
        private readonly string name;
        private HUDManager hud;
        private TextMeshProUGUI text;
        private Color defaultColor;
        private int line = -1;

        public HudLine(string name)
        {
            this.name = name;
        }

        /// <summary>Whether there is anything to show at all.</summary>
        public bool Visible => text != null && text.text.Length > 0;

        /// <summary>
        /// Shows a message, or clears the line when the message is empty.
        /// Returns the next free line so calls can simply be chained.
        /// </summary>
        public int Show(string value, int lineIndex, Color? color = null)
        {
            Set(value, lineIndex);
            if (text != null && !string.IsNullOrEmpty(value))
            {
                Color wanted = color ?? defaultColor;
                // Assigning a colour to the text component marks it dirty even when nothing changes,
                // which rebuilds its mesh every time.
                if (text.color != wanted)
                {
                    text.color = wanted;
                }
            }
            // An empty message does not use up a line, so the lines below move up.
            return Visible ? lineIndex + 1 : lineIndex;
        }

        public void Set(string value, int lineIndex)
        {
            if (string.IsNullOrEmpty(value))
            {
                Clear();
                return;
            }
            if (!Ensure())
            {
                return;
            }

            // Position is only recomputed when the line index changes. Each line sits 1.35 font
            // sizes below the one before it.
            if (lineIndex != line)
            {
                line = lineIndex;
                RectTransform anchor = hud.weightCounter.rectTransform;
                float spacing = hud.weightCounter.fontSize * 1.35f;
                ((RectTransform)text.transform).anchoredPosition =
                    anchor.anchoredPosition - new Vector2(0, spacing * lineIndex);
            }

            // TMP_Text.text is a full property setter, so assigning an unchanged value still marks the text
            // dirty and rebuilds its mesh. HUD status lines are pushed every HUD update, so guard it.
            if (text.text != value)
            {
                text.text = value;
            }
        }

        public void Clear()
        {
            // Only assigns on a real change, for the same mesh-rebuild reason as Set.
            if (text != null && text.text.Length > 0)
            {
                text.text = "";
            }
        }

        private bool Ensure()
        {
            HUDManager current = HUDManager.Instance;
            if (current == null || current.weightCounter == null)
            {
                return false;
            }

            // Reacting to the HUD being a different object is what keeps this working across HUD changes,
            // since the old text object is destroyed along with its HUD.
            if (current == hud && text != null)
            {
                return true;
            }

            hud = current;
            // A fresh copy has no position yet, so the line index is reset to force placing it.
            line = -1;
            TextMeshProUGUI original = current.weightCounter;
            GameObject copy = UnityEngine.Object.Instantiate(original.gameObject, original.transform.parent);
            copy.name = name;
            text = copy.GetComponent<TextMeshProUGUI>();
            defaultColor = text.color;
            // Rich text is off so text with markup in it shows as written.
            text.richText = false;
            text.enableWordWrapping = false;
            // The copied counter would still show the game's own weight until cleared.
            text.text = "";
            return true;
        }
    }
}
