/*
 * Builds the text of the Guide page. GuideStep holds the next step's word and text, maps the word
 * to a SkillTone and wraps the text under a lead through Reports.Wrap. ShipFact holds one label
 * and value row of the ship table. GuidePage gathers each section in its own list, and Text joins
 * them in a fixed order. A WAIT step cuts the page off after the next-step block, so the ship
 * table, the steps and the footer are left out.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace LethalRPG
{
    // The Guide's next step: a word that sets its tone and the text that follows it.
    internal readonly struct GuideStep
    {
        public const string Buy = "BUY";
        public const string Learn = "LEARN";
        public const string Earn = "EARN";
        public const string Wait = "WAIT";
        public const string Done = "DONE";

        public readonly string Word;
        private readonly string raw;

        public GuideStep(string word, string text)
        {
            Word = word;
            // A null text becomes empty here. A default GuideStep never runs this constructor,
            // though, so raw can still be null, and Text checks for that again.
            raw = text ?? "";
        }

        public SkillTone Tone
        {
            get
            {
                // The match is exact and ordinal, so a lowercase word, a null Word or DONE all
                // fall through to Neutral.
                switch (Word)
                {
                    case Buy:
                    case Learn:
                        return SkillTone.Good;
                    case Earn:
                        return SkillTone.Caution;
                    case Wait:
                        return SkillTone.Danger;
                    default:
                        return SkillTone.Neutral;
                }
            }
        }

        // The text with its non-breaking spaces made plain.
        public string Text => (raw ?? "").Replace('\u00A0', ' ');

        /// <summary>
        /// Wraps raw rather than Text, so any non-breaking spaces reach Reports.Wrap unchanged. The
        /// lead is joined on before wrapping, so it takes room on the first line.
        /// </summary>
        public List<string> Lines(string lead, int width = 51)
        {
            return Reports.Wrap(lead + raw, 3, width);
        }

        public override string ToString() => $"{Word} | {Tone} | {Text}";
    }

    // One fact in the Guide's "THIS SHIP" table, in display order.
    internal readonly struct ShipFact
    {
        public readonly string Label;
        public readonly string Value;
        public readonly SkillTone Tone;

        public ShipFact(string label, string value, SkillTone tone = SkillTone.Neutral)
        {
            Label = label;
            Value = value;
            Tone = tone;
        }

        // The table's only layout rule: the value column starts here.
        public string Line => Label.PadRight(10) + Value;

        public override string ToString() => $"{Label} | {Value} | {Tone}";
    }

    // The Guide page, in the order it reads.
    internal sealed class GuidePage
    {
        public const string Title = "HOW LETHALRPG WORKS ON THIS SHIP";
        public const string NextTitle = "NEXT STEP";
        public const string ShipTitle = "THIS SHIP";

        /// <summary>
        /// Until it is set, this is default(GuideStep), with a null Word and text. Text then prints
        /// the lead alone, with a Neutral tone, and Waiting stays false.
        /// </summary>
        public GuideStep Next;
        public readonly List<string> Head = new List<string>();
        public readonly List<string> Money = new List<string>();
        public readonly List<ShipFact> Ship = new List<ShipFact>();
        public readonly List<string> ShipNotes = new List<string>();
        public readonly List<string> Steps = new List<string>();
        public readonly List<string> Footer = new List<string>();

        // While waiting the page ends after the next step.
        public bool Waiting => Next.Word == GuideStep.Wait;

        public string Text()
        {
            var sb = new StringBuilder();
            sb.AppendLine("GUIDE - " + Title);
            Head.ForEach(line => sb.AppendLine(line));
            Money.ForEach(line => sb.AppendLine(line));
            // Blank lines separate the head and money block from the next step, and each later
            // section from the one before.
            sb.AppendLine();
            Next.Lines(NextTitle + ": ").ForEach(line => sb.AppendLine(line));
            // Returning here skips the ship table, the ship notes, the steps and the footer,
            // however much they hold.
            if (Waiting)
            {
                return sb.ToString();
            }
            sb.AppendLine();
            sb.AppendLine(ShipTitle);
            Ship.ForEach(fact => sb.AppendLine(fact.Line));
            ShipNotes.ForEach(line => sb.AppendLine(line));
            sb.AppendLine();
            Steps.ForEach(line => sb.AppendLine(line));
            sb.AppendLine();
            Footer.ForEach(line => sb.AppendLine(line));
            return sb.ToString();
        }
    }
}
