using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LethalRPG
{
    /// <summary>
    /// Framed skill box on the HUD, placed below the lowest control tip line.
    /// Its texts are clones of the weight counter's, so font and skin match the game's own.
    /// </summary>
    internal static class SkillBoxHud
    {
        /// <summary>
        /// Font sizes come out as these scales of the weight counter's size, rounded to a quarter
        /// point. A counter of 20 gives rows at 15 and the header at 12.5.
        /// </summary>
        private const float RowFontScale = 0.75f,   // row text size, relative to the weight counter
            HeaderFontScale = 0.62f,
            LineHeight = 1.3f,                      // line pitch as a multiple of the font size
            Padding = 6f,
            ColumnGap = 12f,                        // space between a name and its number
            MinWidth = 120f,
            FrameWidth = 1.5f,                      // the orange frame's strip width
            TipPlaneScale = 0.84f,                  // the box's scale when placed under the control tips
            TipLinePitch = 1.35f;
        private const float BlinkPhasesPerSecond = 3f;  // three on or off phases a second
        private const float BlinkOffAlpha = 0.25f;      // alpha of a blinking value in its off phase
        private const float PlaceInterval = 1f;         // the box is re-placed once a second
        private const float OutlineWidth = 0.2f;        // outline width and face dilate of the box's text

        /// <summary>The state the box shows this frame; cleared by Begin and filled by the HUD ticks.</summary>
        internal static SkillSnapshot Live;

        /// <summary>What the box last built its rows from.</summary>
        private static SkillSnapshot shown;

        /// <summary>
        /// Built once per HUD by Ensure and replaced when the HUD instance changes. It is null
        /// until the first HUD appears.
        /// </summary>
        private static View view;

        /// <summary>The box is in use: the configured position, and no error guard blocking it.</summary>
        public static bool InUse => Plugin.Cfg.SkillBoxPosition.Value == SkillBoxPosition.TopRight && !Guard.SkillBox.Disabled;

        /// <summary>Clears the state gathered for the frame.</summary>
        public static void Begin() => Live = default;

        /// <summary>On a moon whose clock runs, outside the ship phase.</summary>
        public static bool OnMoon()
        {
            var round = StartOfRound.Instance;
            return round != null && !round.inShipPhase && round.currentLevel != null && round.currentLevel.planetHasTime;
        }

        /// <summary>The round is in the ship phase.</summary>
        public static bool InOrbit()
        {
            var round = StartOfRound.Instance;
            return round != null && round.inShipPhase;
        }

        /// <summary>In the ship room, or anywhere while in orbit.</summary>
        public static bool OnShip(PlayerControllerB player) =>
            player != null && (player.isInHangarShipRoom || InOrbit());

        /// <summary>
        /// Runs once a frame after the other HUD ticks have filled Live. It only rebuilds rows and
        /// layout when the snapshot differs from the last one built, or a rebuild was asked for.
        /// </summary>
        public static void Tick(PlayerControllerB player)
        {
            // Hiding also marks the box stale, so the next tick after it comes back into use lays
            // it out again.
            if (!InUse) { Hide(); return; }

            Live.InOrbit = InOrbit();
            Live.InTerminal = player != null && player.inTerminalMenu;

            // With no HUD the rows cannot be laid out, so stale stays set and forces a layout once
            // a HUD exists.
            if (!Ensure()) { stale = true; return; }

            if (stale || !Live.Equals(shown))
            {
                // Stale is set before the build and cleared only after layout. If Build or Layout
                // throws, the next tick tries again even though shown already equals Live.
                shown = Live;
                stale = true;
                SkillBoxRows.Build(in shown, rows, view.Font);
                Layout(view, rows);
                stale = false;
            }

            // With no rows the root is inactive, so placing and blinking would be wasted work.
            if (view.Count == 0) return;

            if (Time.time >= view.NextPlace) Place(view);

            Blink();
        }

        /// <summary>
        /// The width kept so the box does not jerk narrower while its rows stay. When the row count
        /// falls, the box is fitted afresh to the rows that are left.
        /// </summary>
        internal static float BoxWidth(float shown, int shownRows, float needed, int rowCount)
            => shown > 0f && rowCount >= shownRows ? System.Math.Max(shown, needed) : needed;

        /// <summary>
        /// The point under a control tip's text: its right edge inside the margin, one line pitch
        /// below its top inside the margin. The box hangs down and left from this point.
        /// </summary>
        internal static Vector2 BelowTipText(Rect area, Vector4 margin, float fontSize)
            => new Vector2(area.xMax - margin.z, area.yMax - margin.y - fontSize * TipLinePitch);

        /// <summary>Shows the box with the given rows. False when it cannot be drawn.</summary>
        internal static bool Render(IReadOnlyList<SkillRow> list)
        {
            // Unlike Tick this does not check the configured position, only the error
            // guard. A caller can therefore draw rows while the box is otherwise off.
            if (list == null || Guard.SkillBox.Disabled || !Ensure()) return false;

            // The list can be the box's own row list, and clearing it first would then empty both.
            if (!ReferenceEquals(list, rows))
            {
                rows.Clear();
                for (var i = 0; i < list.Count; i++) rows.Add(list[i]);
            }

            stale = true;
            Layout(view, rows);
            stale = false;
            return true;
        }

        public static void Hide()
        {
            stale = true;
            // Count and Width are reset so the next layout fits the width afresh and does not keep
            // the old one.
            if (view == null) return;
            view.Count = 0;
            view.Width = 0f;
            if (view.Root != null && view.Root.activeSelf) view.Root.SetActive(false);
        }

        // ------------------------------------------------------------------ look

        /// <summary>The header and frame orange, and the box background.</summary>
        internal static readonly Color Orange = new(0.953f, 0.394f, 0f), Background = new(0.04f, 0.02f, 0f, 0.93f);

        private static readonly Color OutlineColor = new(0f, 0f, 0f),
            NeutralColor = new(0.93f, 0.91f, 0.86f),     // a warm bone white
            DimColor = new(0.5f, 0.5f, 0.5f),
            GoodColor = new(0.30f, 0.90f, 0.30f),
            CautionColor = new(1f, 0.86f, 0.15f),        // the mod's own warning amber
            WarningColor = new(1f, 0.58f, 0.10f),        // unmistakable orange
            DangerColor = new(1f, 0.28f, 0.24f),
            CalmColor = new(0.45f, 0.78f, 1f);           // cool blue

        /// <summary>
        /// A black rim around every letter in the box. TextMesh Pro reads the rim from the material,
        /// so the box gets its own copy and other text keeps the original.
        /// </summary>
        private static Material Outlined(Material source)
        {
            // The outline is only applied when the material's shader has all three properties.
            // Otherwise the texts keep the weight counter's shared material, with no rim.
            if (source == null || !source.HasProperty("_OutlineWidth") || !source.HasProperty("_OutlineColor") || !source.HasProperty("_FaceDilate")) return null;

            var material = new Material(source) { name = "LethalRPG SkillBox Text" };
            material.SetFloat("_OutlineWidth", OutlineWidth);
            material.SetColor("_OutlineColor", OutlineColor);
            material.SetFloat("_FaceDilate", OutlineWidth);
            // Refreshes the shader's padding ratios for the new outline.
            TMPro.ShaderUtilities.UpdateShaderRatios(material);
            return material;
        }

        internal static Color ToneColor(SkillTone tone) => tone switch
        {
            SkillTone.Dim => DimColor,
            SkillTone.Good => GoodColor,
            SkillTone.Caution => CautionColor,
            SkillTone.Warning => WarningColor,
            SkillTone.Danger => DangerColor,
            SkillTone.Calm => CalmColor,
            _ => NeutralColor
        };

        // ------------------------------------------------------------------ panel

        /// <summary>The rows must be laid out again on the next tick.</summary>
        private static bool stale = true;
        private static readonly List<SkillRow> rows = new();

        /// <summary>Builds the box for the current HUD when it is missing or belongs to an older one. False while there is no HUD.</summary>
        private static bool Ensure()
        {
            var hud = HUDManager.Instance;
            if (hud == null || hud.weightCounter == null) return false;
            // A live view for the same HUD is reused. A new HUD, or a destroyed root, leads to a
            // rebuild.
            if (view != null && view.Hud == hud && view.Root != null) return true;

            var parent = TipsParent(hud);
            // Throwing here, rather than returning false, leaves view unchanged. Every later tick
            // tries again and throws again.
            if (parent == null)
                throw new System.InvalidOperationException("the HUD has no control tips (HUDManager.controlTipLines, Tooltips) to put the skill box under");

            // The old root is not destroyed here. Only its material copy is freed, since the old
            // HUD's objects go away with that HUD.
            view?.ForgetMaterial();
            // Cleared before Build so that a throwing Build leaves no view pointing at the old
            // HUD.
            view = null;
            view = View.Build(hud, parent);
            stale = true;
            return true;
        }

        /// <summary>The transform holding the control tips, else the tooltips' canvas group.</summary>
        private static Transform TipsParent(HUDManager hud)
        {
            // The first non-null tip with a parent decides. The tips are taken to share one
            // parent.
            var tips = hud.controlTipLines;
            if (tips != null)
                foreach (var tip in tips)
                    if (tip != null && tip.transform.parent != null) return tip.transform.parent;
            if (hud.Tooltips != null && hud.Tooltips.canvasGroup != null) return hud.Tooltips.canvasGroup.transform;
            return null;
        }

        /// <summary>
        /// The box's objects, built once per HUD from clones of the weight counter text.
        /// </summary>
        private sealed class View
        {
            public readonly HUDManager Hud;
            public readonly Transform Parent;
            public readonly GameObject Root;
            public readonly RectTransform Rect;
            public readonly TextMeshProUGUI Template;
            public readonly List<TextMeshProUGUI> Labels = new(), Values = new();
            public readonly TextMeshProUGUI Header;
            public readonly RectTransform Divider;
            public readonly Color LabelColor;
            public readonly float RowSize, HeaderSize;
            public readonly SkillBoxFont Font;
            public int Count;
            public bool Blinks;
            public int BlinkPhase;
            public float Width, NextPlace;

            private Material textMaterial;

            private View(HUDManager hud, Transform parent, GameObject root, Material material)
            {
                Hud = hud; Parent = parent; Root = root; Rect = (RectTransform)root.transform;
                Template = hud.weightCounter;
                textMaterial = material;
                LabelColor = Orange;
                // Sizes scaled from the weight counter's and rounded to a quarter point.
                RowSize = Mathf.Round(Template.fontSize * RowFontScale * 4f) / 4f;
                HeaderSize = Mathf.Round(Template.fontSize * HeaderFontScale * 4f) / 4f;
                Font = SkillBoxFont.Of(Template.font);
                var font = Template.font != null ? Template.font.name : "(none)";
                Plugin.Log.LogDebug(Font.Missing.Length == 0 ? "Skill box: font " + font + " has every character of the box's texts" : "Skill box: font " + font + " lacks '" + Font.Missing + "', the box writes around them");

                // The root takes the first tip's anchors, so the position Place works out lands in
                // the same anchor space as the tips. Without tips it anchors to the top right.
                var corner = FirstTip(hud);
                Rect.anchorMin = corner != null ? corner.anchorMin : new Vector2(1f, 1f);
                Rect.anchorMax = corner != null ? corner.anchorMax : new Vector2(1f, 1f);
                // A top-right pivot makes the placed point the box's top right corner, so the box
                // grows down and left.
                Rect.pivot = new Vector2(1f, 1f);
                var backdrop = root.AddComponent<Image>();
                backdrop.color = Background;
                backdrop.raycastTarget = false;

                // The frame, an orange line around the whole box at 85%.
                var edge = LabelColor;
                edge.a = 0.85f;
                // Each strip is stretched along one edge of the box by its anchors. The zero side
                // of the size follows the box's width or height, and the other side is FrameWidth
                // thick.
                Strip("Frame Top", new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, FrameWidth), edge);
                Strip("Frame Bottom", new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, FrameWidth), edge);
                Strip("Frame Left", new Vector2(0f, 0f), new Vector2(0f, 1f), new Vector2(0f, 0.5f), new Vector2(FrameWidth, 0f), edge);
                Strip("Frame Right", new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(1f, 0.5f), new Vector2(FrameWidth, 0f), edge);
                Header = Text("LethalRPG SkillBox Header", false, HeaderSize);
                Header.text = "SKILLS";
                Header.color = LabelColor;
                Header.rectTransform.anchoredPosition = new Vector2(Padding, -Mathf.Round(Padding / 2f));
                Header.rectTransform.sizeDelta = new Vector2(MinWidth, HeaderSize * LineHeight);
                var rule = LabelColor;
                rule.a = 0.5f;
                // A negative width of twice the padding insets the divider by Padding on each side
                // of the box width.
                Divider = Strip("Divider", new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0.5f, 1f), new Vector2(-Padding * 2f, 1f), rule);
            }

            /// <summary>Destroys the outlined material copy made for this box.</summary>
            public void ForgetMaterial()
            {
                if (textMaterial != null)
                {
                    // Only the copy made by Outlined is destroyed. The weight counter's own
                    // material is never held here.
                    Object.Destroy(textMaterial);
                    textMaterial = null;
                }
            }

            public static View Build(HUDManager hud, Transform parent)
            {
                var go = new GameObject("LethalRPG SkillBox", typeof(RectTransform));
                Material material = null;
                try
                {
                    go.layer = parent.gameObject.layer;
                    go.transform.SetParent(parent, false);
                    go.transform.localScale = Vector3.one;
                    go.transform.localRotation = Quaternion.identity;
                    material = Outlined(hud.weightCounter.fontSharedMaterial);
                    var made = new View(hud, parent, go, material);
                    // Left inactive until Layout has rows to show.
                    go.SetActive(false);
                    return made;
                }
                catch
                {
                    // A half-built view is torn down, along with its material copy, before the
                    // exception goes on to Ensure.
                    Object.Destroy(go);
                    if (material != null) Object.Destroy(material);
                    throw;
                }
            }

            /// <summary>The first filled line of the control tips, so the box inherits its anchoring.</summary>
            private static RectTransform FirstTip(HUDManager hud)
            {
                if (hud.controlTipLines != null)
                    foreach (var line in hud.controlTipLines)
                        if (line != null) return line.rectTransform;
                return null;
            }

            /// <summary>A clone of the weight text, so size, font, sorting and skin all match the game's own.</summary>
            public TextMeshProUGUI Text(string name, bool right, float size)
            {
                var go = Object.Instantiate(Template.gameObject, Rect, false);
                go.name = name;
                go.layer = Root.layer;
                // The clone is shown even when the template is hidden.
                if (!go.activeSelf) go.SetActive(true);
                var text = go.GetComponent<TextMeshProUGUI>();
                // Rich text is off, so tags in row texts show as typed and cannot restyle the box.
                text.richText = false;
                text.enableWordWrapping = false;
                text.enableAutoSizing = false;    // a row that does not fit reads as a bug, not a hint to shrink the box
                text.overflowMode = TextOverflowModes.Overflow;
                text.raycastTarget = false;
                text.fontSize = size;             // rounded to a quarter point
                if (textMaterial != null) text.fontSharedMaterial = textMaterial;   // the black rim
                text.alignment = right ? TextAlignmentOptions.TopRight : TextAlignmentOptions.TopLeft;
                text.text = "";

                var t = text.rectTransform;
                var side = right ? new Vector2(1f, 1f) : new Vector2(0f, 1f);
                t.anchorMin = side; t.anchorMax = side; t.pivot = side;
                t.localScale = Vector3.one;
                t.localRotation = Quaternion.identity;
                return text;
            }

            private RectTransform Strip(string name, Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot, Vector2 size, Color color)
            {
                var go = new GameObject("LethalRPG SkillBox " + name, typeof(RectTransform));
                go.layer = Root.layer;
                var t = (RectTransform)go.transform;
                t.SetParent(Rect, false);
                t.anchorMin = anchorMin; t.anchorMax = anchorMax; t.pivot = pivot;
                t.sizeDelta = size;
                t.anchoredPosition = Vector2.zero;
                t.localScale = Vector3.one;
                var image = go.AddComponent<Image>();
                image.color = color;
                image.raycastTarget = false;
                return t;
            }
        }

        /// <summary>
        /// The point under the lowest control tip, in the parent's space, with that tip's rotation.
        /// False when there are no tips.
        /// </summary>
        private static bool BelowLowestTip(TextMeshProUGUI[] tips, Transform parent, out Vector3 position, out Quaternion rotation)
        {
            position = Vector3.zero;
            rotation = Quaternion.identity;
            var found = false;
            if (tips == null) return false;
            // Each tip's rotation is turned into the parent's local space, so it can be used as
            // localRotation.
            var parentInverse = Quaternion.Inverse(parent.rotation);
            foreach (var tip in tips)
            {
                if (tip == null) continue;
                var area = tip.rectTransform;
                var text = BelowTipText(area.rect, tip.margin, tip.fontSize);
                var candidate = parent.InverseTransformPoint(area.TransformPoint((Vector3)text));
                // Local y grows upward, so the smallest y is the lowest tip. On a tie the earlier
                // tip wins.
                if (!found || candidate.y < position.y)
                {
                    position = candidate;
                    rotation = parentInverse * area.rotation;
                    found = true;
                }
            }
            return found;
        }

        /// <summary>The current on-off phase, three phases a second.</summary>
        private static int BlinkPhase() => Mathf.FloorToInt(Time.time * BlinkPhasesPerSecond) & 1;

        /// <summary>
        /// Colours are only reapplied when the phase flips, not every frame.
        /// </summary>
        private static void Blink()
        {
            if (view == null || !view.Blinks) return;
            var phase = BlinkPhase();
            if (phase != view.BlinkPhase)
            {
                view.BlinkPhase = phase;
                ApplyColors(view, rows);
            }
        }

        /// <summary>Row colours: a blinking row fades its value in the off phase and keeps its name steady, so the name always tells what blinks.</summary>
        private static void ApplyColors(View v, List<SkillRow> list)
        {
            // Both bounds hold because ApplyColors can run from Blink with a row list that has
            // changed since the last layout.
            for (var i = 0; i < v.Count && i < list.Count; i++)
            {
                var row = list[i];
                var color = ToneColor(row.Tone);
                // Phase 1 is the off phase. The value's alpha drops to BlinkOffAlpha and its RGB
                // stays.
                if (row.Blink && v.BlinkPhase == 1) color.a = BlinkOffAlpha;
                if (v.Values[i].color != color) v.Values[i].color = color;
                // Colours are only assigned on a change, to avoid needless mesh updates.
                if (v.Labels[i].color != v.LabelColor) v.Labels[i].color = v.LabelColor;
            }
        }

        /// <summary>Sizes and lays out the box afresh for the given rows.</summary>
        private static void Layout(View v, List<SkillRow> list)
        {
            var count = list.Count;

            if (count == 0)
            {
                v.Count = 0;
                v.Width = 0f;
                v.Blinks = false;
                if (v.Root.activeSelf) v.Root.SetActive(false);
                return;
            }

            if (!v.Root.activeSelf) v.Root.SetActive(true);

            // Text objects are only ever added, never destroyed. Spare ones are set inactive in
            // the loop below and reused later.
            while (v.Labels.Count < count)
            {
                var row = v.Labels.Count;
                v.Labels.Add(v.Text("LethalRPG SkillBox Label " + row, false, v.RowSize));
                v.Values.Add(v.Text("LethalRPG SkillBox Value " + row, true, v.RowSize));
            }

            var labelWidth = 0f;
            var valueWidth = 0f;
            var anyBlink = false;
            for (var i = 0; i < v.Labels.Count; i++)
            {
                var label = v.Labels[i];
                var value = v.Values[i];
                var used = i < count;
                // Label and value are switched together, so the label's state stands for both.
                if (label.gameObject.activeSelf != used) { label.gameObject.SetActive(used); value.gameObject.SetActive(used); }
                if (!used) continue;
                var row = list[i];
                SetText(label, row.Label);
                SetText(value, row.Value);
                anyBlink |= row.Blink;
                // Widths are measured after the text is set, so preferredWidth reflects the new
                // text.
                labelWidth = Mathf.Max(labelWidth, label.preferredWidth);
                valueWidth = Mathf.Max(valueWidth, value.preferredWidth);
            }

            // Line pitch and header height rounded to whole pixels.
            var line = Mathf.Round(v.RowSize * LineHeight);
            // Half the padding above and below the header line. With padding 6 and a header at
            // 12.5, this is round(3 + 16.25 + 3) = 22.
            var top = Mathf.Round(Padding / 2f + v.HeaderSize * LineHeight + Padding / 2f);

            // The box is at least MinWidth wide, wide enough for the widest label and value plus
            // the gap and padding, and wide enough for the header.
            var width = Mathf.Ceil(Mathf.Max(new[]
            {
                MinWidth,
                Padding + labelWidth + ColumnGap + valueWidth + Padding,
                ColumnGap + v.Header.preferredWidth
            }));
            // For example, with top 22, three rows at a line of 20 and padding 6, the height is
            // ceil(22 + 60 + 3) = 85.
            var height = Mathf.Ceil(top + count * line + Padding / 2f);

            // The width is kept while the rows stay, see BoxWidth.
            v.Width = BoxWidth(v.Width, v.Count, width, count);

            v.Count = count;
            v.Blinks = anyBlink;
            v.Rect.sizeDelta = new Vector2(v.Width, height);
            // The divider sits two pixels above the first row.
            v.Divider.anchoredPosition = new Vector2(0f, -(top - 2f));

            for (var i = 0; i < count; i++)
            {
                var y = -(top + i * line);
                var label = v.Labels[i].rectTransform;
                var value = v.Values[i].rectTransform;
                label.anchoredPosition = new Vector2(Padding, y);
                // One spare pixel past the rounded width, so the last glyph is not clipped.
                label.sizeDelta = new Vector2(Mathf.Ceil(labelWidth) + 1f, line);
                // Values are anchored top right, so a negative x insets them from the right edge.
                value.anchoredPosition = new Vector2(-Padding, y);
                value.sizeDelta = new Vector2(Mathf.Ceil(valueWidth) + 1f, line);
            }

            // The current blink phase, so the colours match it after a refit.
            v.BlinkPhase = BlinkPhase();

            ApplyColors(v, list);
            Place(v);
        }

        /// <summary>
        /// Plants the box under the lowest control tip, with the tips' rotation and the box's tip scale.
        /// Without tips it sits six points in from the parent's top right corner, unscaled.
        /// </summary>
        private static void Place(View v)
        {
            v.NextPlace = Time.time + PlaceInterval;   // a one-second clock keeps the placement off the per-frame path
            var scale = new Vector3(TipPlaneScale, TipPlaneScale, TipPlaneScale);
            // Placement is worked out again on each call because the tips can move or change
            // between calls.
            if (!BelowLowestTip(v.Hud.controlTipLines, v.Parent, out var position, out var rotation))
            {
                // No control tips at all: the parent's top right corner, unscaled.
                var area = v.Parent as RectTransform != null ? ((RectTransform)v.Parent).rect : new Rect();
                position = new Vector3(area.xMax - 6f, area.yMax - 6f, 0f);
                rotation = Quaternion.identity;
                scale = Vector3.one;
            }
            // Each property is only written when it differs, so the layout is not dirtied without
            // need.
            if (v.Rect.localPosition != position) v.Rect.localPosition = position;
            if (v.Rect.localRotation != rotation) v.Rect.localRotation = rotation;
            if (v.Rect.localScale != scale) v.Rect.localScale = scale;
        }

        private static void SetText(TextMeshProUGUI text, string value)
        {
            value = value ?? "";
            if (text.text != value) text.text = value;   // no mesh rebuild while nothing changed
        }
    }
}
