using System;

namespace LethalRPG
{
    // One skill card in a tree column, in local terms: which skill, where it stands and what
    // blocks it, however it ends up drawn.
    internal sealed class TreeNode
    {
        public UpgradeType Type;
        public int Level;
        public UpgradeType? Parent;
        /// <summary>
        /// Level of the parent the rule is met at.
        /// </summary>
        public int ParentLevel;      // level of the parent the rule is met at; 0 with no parent
        public bool ParentMet;       // the step from the parent is open or bought
        /// <summary>
        /// Met also needs the level-2 rule; a level-1 skill has none to meet.
        /// </summary>
        public bool Met;             // the level-2 rule is met too (a level-1 skill is met as is)
        public TreeNodeState State;
        public string Caption;       // what the card reads: the price after a title, or the catch
    }
}
