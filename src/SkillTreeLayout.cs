/*
 * Lays out a skill-tree canvas from a list of columns: each column is a root cell with its skill
 * and ultimate cells below it, and the columns are packed into horizontal bands that fit the given
 * width. Compute is the entry point. It keeps columns joined by cross-column ultimate links in the
 * same band where it can, packs them into bands, places the legend, adds cell rects and stub and
 * trunk edges band by band, and finally sets the total height. HighlightOf reads the finished
 * Nodes list, using TypeOf to match cells to upgrades, while Text, Title and RootCaption build the
 * cell labels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LethalRPG
{
    /// <summary>A line of pixels, inside its own area.</summary>
    internal struct TreeSegment
    {
        public float X1, Y1;
        public float X2, Y2;

        public TreeSegment( float x1, float y1, float x2, float y2 )
        {
            // Swapping makes X1 <= X2 and Y1 <= Y2, so Area always gets a width and height that
            // are not negative.
            if( x1 > x2 ) { var t = x2; x2 = x1; x1 = t; }
            if( y1 > y2 ) { var t = y2; y2 = y1; y1 = t; }
            X1 = x1; Y1 = y1;
            X2 = x2; Y2 = y2;
        }

        public bool Horizontal
        {
            // This is an exact float comparison, so a zero-length segment also counts as
            // horizontal.
            get { return Y1 == Y2; }
        }

        /// <summary>The rect the segment covers when drawn at the given width.</summary>
        public Rect Area( float width )
        {
            // A vertical rect is stretched by half the width at both ends so that joins are
            // covered. For example, y 100 to 156 at width 2 gives a rect at y 99 with height 58.
            return Horizontal
                ? new Rect( X1, Y1 - width / 2, X2 - X1, width )
                : new Rect( X1 - width / 2, Y1 - width / 2, width, Y2 - Y1 + width );
        }
    }

    /// <summary>One cell: a root when Node is null, a skill or ultimate otherwise.</summary>
    internal sealed class TreeNodeRect
    {
        public TreeColumn Column;
        public TreeNode Node;
        /// <summary>
        /// This is an index into the list passed to Compute; Band is an index into Bands.
        /// </summary>
        public int ColumnIndex;
        public int Band;
        public Rect Rect;
        /// <summary>
        /// Root cells leave this at its default empty rect.
        /// </summary>
        public Rect Badge;
        /// <summary>The rank next to it, or the dash when nothing is owned there.</summary>
        public string BadgeText;
    }

    /// <summary>A run of segments, one colour, one state.</summary>
    internal sealed class TreeEdge
    {
        public TreeEdgeKind Kind;
        public bool Met;
        public readonly List<TreeSegment> Segments = new List<TreeSegment>();
        /// <summary>Indices into Nodes.</summary>
        public int From;
        public int To;
    }

    internal sealed class TreeLegendItem
    {
        /// <summary>
        /// This is the index into LegendTexts.
        /// </summary>
        public int Kind;
        public Rect Swatch;
        public Rect Label;
        public string Text;
    }

    /// <summary>One row of columns on the canvas.</summary>
    internal sealed class TreeBand
    {
        /// <summary>
        /// This is the index of the band's first column; the band holds Count consecutive columns.
        /// </summary>
        public int First;
        public int Count;
        /// <summary>
        /// These are maxima over the band's columns, so ultimates start on the same row across the
        /// whole band.
        /// </summary>
        public int SkillRows;
        public int UltimateRows;
        public float Top;
        public float Height;
    }

    /// <summary>What the selected cell unlocks and what it needs.</summary>
    internal sealed class TreeHighlight
    {
        public UpgradeType Selected;
        public readonly List<UpgradeType> Unlocks = new List<UpgradeType>();
        public readonly List<UpgradeType> Needs = new List<UpgradeType>();
    }

    internal sealed class SkillTreeLayout
    {
        internal const float ContentWidth = 1126;

        internal const int ColumnsPerBand = 6;
        internal const float ColumnWidth = 187;
        internal const float TrunkX = 3; // in column
        internal const float BadgeX = 5; // in column
        internal const float BadgeWidth = 18;
        internal const float BadgeHeight = 21;
        internal const float NodeX = 25; // in column
        internal const float NodeWidth = 154;
        internal const float NodeHeight = 44;
        internal const float RowGap = 12; // between nodes
        /// <summary>
        /// Pitch equals NodeHeight plus RowGap (44 + 12).
        /// </summary>
        internal const float Pitch = 56; // node plus gap
        internal const float BandGap = 24;
        internal const float LineWidth = 2;
        internal const float FrameWidth = 3;
        internal const float FrameGap = 1;
        internal const float FrameOutset = 4;
        internal const float LegendHeight = 22;
        internal const int NodeFont = 14;
        internal const int BadgeFont = 14;
        internal const float TextInset = FrameOutset;

        public float Width, Height;

        public readonly List<TreeBand> Bands = new List<TreeBand>();
        public readonly List<TreeNodeRect> Nodes = new List<TreeNodeRect>();
        public readonly List<TreeEdge> Edges = new List<TreeEdge>();
        public readonly List<TreeLegendItem> Legend = new List<TreeLegendItem>();

        internal static readonly string[] LegendTexts = { "selected", "unlocks", "needs" };
        internal const float LegendSwatch = 14;
        internal const float LegendItemWidth = 110;
        internal const float LegendLabelWidth = 84;
        /// <summary>
        /// At 25 + 154 = 179, a root spans from the column's left edge to the right edge of its
        /// skill cells.
        /// </summary>
        internal const float RootWidth = NodeX + NodeWidth;

        /// <summary>The upgrade's display name in upper case.</summary>
        internal static string Title( UpgradeType type )
        {
            return Upgrades.Get( type ).DisplayName.ToUpperInvariant();
        }

        /// <summary>A root's caption: OFF, its level out of the maximum, or MAX.</summary>
        internal static string RootCaption( TreeColumn column )
        {
            // Off takes precedence over the level. Level 2 of 5 gives "2/5", and any level at or
            // above the maximum gives MAX.
            return column.Off ? "OFF"
                : column.Level < column.MaxLevel ? column.Level + "/" + column.MaxLevel
                : "MAX";
        }

        /// <summary>The cell's title and caption, one per line.</summary>
        internal static string Text( TreeNodeRect node )
        {
            return node.Node == null
                ? Title( node.Column.Root ) + "\n" + RootCaption( node.Column )
                : Title( node.Node.Type ) + "\n" + node.Node.Caption;
        }

        public static SkillTreeLayout Compute( List<TreeColumn> columns, float width )
        {
            var layout = new SkillTreeLayout { Width = width };

            // As many columns per band as fit the width, centred.
            var perBand = Mathf.Clamp( (int) ( width / ColumnWidth ), 1, ColumnsPerBand );
            // At width 1126 this gives 6 columns per band and left = max(4, (1126 - 1122) / 2) =
            // 4. At width 600 it gives 3 columns and left = 19.5.
            var left = Mathf.Max( FrameOutset, ( width - perBand * ColumnWidth ) / 2 );

            // If a type appears in more than one column, the later column wins.
            var column_of = new Dictionary<UpgradeType, int>();
            for( var i = 0; i < columns.Count; i++ )
            {
                foreach( var node in columns[ i ].Skills.Concat( columns[ i ].Ultimates ) )
                    column_of[ node.Type ] = i;
            }

            // Marks the gaps between columns that an ultimate's link to a parent in another column crosses.
            var crosses = new bool[ Math.Max( 0, columns.Count - 1 ) ];
            for( var i = 0; i < columns.Count; i++ )
            {
                foreach( var ultimate in columns[ i ].Ultimates )
                {
                    // Ultimates are skipped when they have no parent, when the parent is not in
                    // any column, or when the parent is in the same column.
                    if( ultimate.Parent is null || !column_of.TryGetValue( ultimate.Parent.Value, out var parent ) || parent == i )
                        continue;
                    // A parent in column 1 with its ultimate in column 3 marks gaps 1 and 2.
                    for( var between = Math.Min( parent, i ); between < Math.Max( parent, i ); between++ )
                        crosses[ between ] = true;
                }
            }

            // Columns joined by such links are grouped, and groups are packed into bands of at most perBand columns.
            var groups = new List<(int First, int Size)>();
            for( var i = 0; i < columns.Count; i++ )
            {
                // A crossed gap extends the current group. With 5 columns and gaps 1 and 2
                // crossed, the groups are (0,1), (1,3) and (4,1).
                if( i > 0 && crosses[ i - 1 ] )
                    groups[ groups.Count - 1 ] = (groups[ groups.Count - 1 ].First, groups[ groups.Count - 1 ].Size + 1);
                else
                    groups.Add( ( i, 1 ) );
            }
            foreach( var group in groups )
            {
                var previous = layout.Bands.LastOrDefault();
                // A group joins the previous band only if it fits whole. Otherwise it starts new
                // bands, and a group wider than perBand is cut into bands of perBand. With perBand
                // 3, the groups above give bands {0}, {1,2,3} and {4}.
                if( previous is not null && previous.Count + group.Size <= perBand )
                    previous.Count += group.Size;
                else
                    for( var at = group.First; at < group.First + group.Size; at += perBand )
                        layout.Bands.Add( new TreeBand { First = at, Count = Math.Min( perBand, group.First + group.Size - at ) } );
            }

            // The legend sits above the bands, which start at LegendHeight + FrameOutset.
            layout.AddLegend( left );

            var top = LegendHeight + FrameOutset;
            for( var b = 0; b < layout.Bands.Count; b++ )
            {
                var band = layout.Bands[ b ];
                band.Top = top;
                // Each band has at least one column, so Max always has values to work on.
                band.SkillRows = Enumerable.Range( band.First, band.Count ).Max( c => columns[ c ].Skills.Count );
                band.UltimateRows = Enumerable.Range( band.First, band.Count ).Max( c => columns[ c ].Ultimates.Count );
                // The height counts one root row plus the skill and ultimate rows, minus the
                // trailing gap. For example, 3 skill rows and 1 ultimate row give 5 * 56 - 12 =
                // 268.
                band.Height = ( 1 + band.SkillRows + band.UltimateRows ) * Pitch - RowGap;
                top += band.Height + BandGap;

                for( var c = band.First; c < band.First + band.Count; c++ )
                {
                    var x = left + ( c - band.First ) * ColumnWidth;
                    var column = columns[ c ];

                    // The root's index is taken before it is added, and it becomes the From of
                    // every edge in this column.
                    var trunkNode = layout.Nodes.Count;
                    layout.Nodes.Add( new TreeNodeRect { Column = column, ColumnIndex = c, Band = b,
                        Rect = new Rect( x, band.Top, RootWidth, NodeHeight ), BadgeText = "" } );

                    // The root takes row 0 and skills take rows 1 onward. Ultimates start after
                    // band.SkillRows, so a column with fewer skills leaves empty rows.
                    var cells = column.Skills.Select( ( n, i ) => ( Node: n, Row: 1 + i ) )
                        .Concat( column.Ultimates.Select( ( n, i ) => ( Node: n, Row: 1 + band.SkillRows + i ) ) )
                        .ToList();
                    var taps = new List<(float Y, int Level, int Cell)>();
                    foreach( var (node, row) in cells )
                    {
                        var y = band.Top + row * Pitch;
                        var cell = layout.Nodes.Count;
                        layout.Nodes.Add( new TreeNodeRect { Column = column, Node = node, ColumnIndex = c, Band = b,
                            Rect = new Rect( x + NodeX, y, NodeWidth, NodeHeight ),
                            Badge = new Rect( x + BadgeX, y, BadgeWidth, BadgeHeight ),
                            BadgeText = node.Level > 0 ? node.Level.ToString() : "-" } );
                        // Unowned cells get the dash badge and no connectors, so they add no tap.
                        if( node.Level <= 0 )
                            continue;
                        // With LegendHeight 22 and NodeHeight 44, the tap lands at the cell's
                        // vertical middle.
                        var tap = y + LegendHeight;
                        var stub = new TreeEdge { Kind = TreeEdgeKind.Stub, Met = node.Met, From = trunkNode, To = cell };
                        // The stub runs from the trunk line to the cell's left edge.
                        stub.Segments.Add( new TreeSegment( x + TrunkX + FrameGap, tap, x + NodeX, tap ) );
                        layout.Edges.Add( stub );
                        taps.Add( ( tap, node.Level, cell ) );
                    }

                    // The first trunk piece starts at the root cell's bottom edge.
                    var pieceTop = band.Top + NodeHeight;
                    var trunk_x = x + TrunkX + FrameGap;
                    for( var i = 0; i < taps.Count; i++ )
                    {
                        // The trunk is cut into pieces between consecutive taps. Each piece is Met
                        // when the column level reaches the lowest level among this tap and all
                        // taps below it. At column level 1 with tap levels 1, 3 and 2, only the
                        // first piece is met.
                        var trunk = new TreeEdge { Kind = TreeEdgeKind.Trunk, Met = column.Level >= taps.Skip( i ).Min( s => s.Level ), From = trunkNode, To = taps[ i ].Cell };
                        trunk.Segments.Add( new TreeSegment( trunk_x, pieceTop, trunk_x, taps[ i ].Y ) );
                        layout.Edges.Add( trunk );
                        // Each next piece starts where this one ended, so the pieces tile the
                        // trunk without overlapping.
                        pieceTop = taps[ i ].Y;
                    }
                }
            }

            // The trailing BandGap is removed here. With no columns, top stays 26 and Height
            // becomes 2 + 4 = 6.
            layout.Height = Math.Max( 0, top - BandGap ) + FrameOutset;
            return layout;
        }

        /// <summary>What the selected cell unlocks and needs, read from the laid-out nodes.</summary>
        public TreeHighlight HighlightOf( UpgradeType selected )
        {
            var highlight = new TreeHighlight { Selected = selected };
            // Find takes the first matching cell. When nothing matches, both lists stay empty.
            var chosen = Nodes.Find( n => TypeOf( n ) == selected );
            if( chosen is null )
                return highlight;

            // A root unlocks every owned skill and ultimate in its column.
            if( chosen.Node is null )
            {
                // Cells are matched by reference to the same column object, and only owned cells
                // (level above 0) count.
                highlight.Unlocks.AddRange( Nodes.Where( n => n.Node is not null && ReferenceEquals( n.Column, chosen.Column ) && n.Node.Level > 0 ).Select( TypeOf ) );
                return highlight;
            }

            // This searches all columns, so it also catches ultimates whose parent sits in another
            // column.
            highlight.Unlocks.AddRange( Nodes.Where( n => n.Node?.Parent == selected && n.Node.ParentLevel > 0 ).Select( TypeOf ) );
            // Only the direct parent is listed, and only when it has a ParentLevel above 0.
            if( chosen.Node.Parent is UpgradeType parent && chosen.Node.ParentLevel > 0 )
                highlight.Needs.Add( parent );
            return highlight;
        }

        internal static UpgradeType TypeOf( TreeNodeRect node )
        {
            return node.Node is null ? node.Column.Root : node.Node.Type;
        }

        private void AddLegend( float left )
        {
            // Swatches sit at y = FrameOutset, while labels take the full legend row from y = 0.
            var y = FrameOutset;
            for( var i = 0; i < LegendTexts.Length; i++ )
            {
                // Items are 110 apart, starting 5 past the band's left edge, and each label begins
                // 6 past its swatch.
                var x = left + 5 + i * LegendItemWidth;
                Legend.Add( new TreeLegendItem { Kind = i, Text = LegendTexts[ i ],
                    Swatch = new Rect( x, y, LegendSwatch, LegendSwatch ),
                    Label = new Rect( x + LegendSwatch + 6, 0, LegendLabelWidth, LegendHeight ) } );
            }
        }
    }
}
