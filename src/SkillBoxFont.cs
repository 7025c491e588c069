using System;
using System.Text;
using TMPro;

namespace LethalRPG;

/// <summary>
/// Which of the skill card's characters a font can draw.
///
/// Rows leave out what the font lacks: the bar needs brackets, # and -,
/// the percent sign falls back to /100, and a cut name drops its dots.
/// </summary>
internal sealed class SkillBoxFont
{
    // Every character SkillBoxRows can print besides enemy names.
    public const string Characters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789m /,$-%[]#.";

    /// <summary>
    /// Null means every character counts as present.
    /// </summary>
    private readonly Func<char, bool> has;

    public readonly bool Dash;
    public readonly bool Percent;
    public readonly bool Dot;
    public readonly bool Bar;
    public readonly string Missing;

    public SkillBoxFont(Func<char, bool> has)
    {
        this.has = has;
        Dash = Has('-');
        Percent = Has('%');
        Dot = Has('.');
        // The bar also needs the dash, because empty cells are drawn with '-'.
        Bar = Has('[') && Has(']') && Has('#') && Dash;

        // Collects each character from Characters that the font cannot draw, in the order they
        // appear there.
        StringBuilder missing = new StringBuilder();
        foreach (char c in Characters)
        {
            if (!Has(c))
            {
                missing.Append(c);
            }
        }

        Missing = missing.ToString();
    }

    public bool Has(char c)
    {
        return has == null || has(c);
    }

    /// <summary>
    /// A null asset falls back to Full. Each Of call returns a new instance, so RowTexts caches see
    /// it as a different font.
    /// </summary>
    public static SkillBoxFont Of(TMP_FontAsset font)
    {
        return font == null
            ? Full
            : new SkillBoxFont(c => font.HasCharacter(c, true, true));
    }

    /// <summary>A font that has every character.</summary>
    public static readonly SkillBoxFont Full = new SkillBoxFont(null);
}
