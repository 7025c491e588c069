/*
 * One feature record: its key and terminal commands, accepted variants, UI tabs and controls, and
 * names of its view and report sources; unset arrays share one empty array.
 */
namespace LethalRPG
{
    internal sealed class Feature
    {
        public FeatureGroup Group;
        public string Key = "";
        public string[] Terminal = Features.None;
        public string[] Variants = Features.None;
        public string[] Tabs = Features.None;
        public string[] Controls = Features.None;
        public string View = "";
        public string Shows = "";
        public string Heading = "";
        public string[] Mapping = Features.None;
    }
}
