using System.Collections.Generic;

namespace LethalRPG
{
    // One column of the shape: the root above its rows, in skill terms.
    internal sealed class TreeColumn
    {
        public UpgradeType Root;
        public int Level;
        public int MaxLevel;
        /// <summary>
        /// Off holds the root's switched-off state for its whole column.
        /// </summary>
        public bool Off;
        public readonly List<TreeNode> Skills = new List<TreeNode>();     // the second-row cards
        public readonly List<TreeNode> Ultimates = new List<TreeNode>();  // the cards below the skills
    }
}
