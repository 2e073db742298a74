/*
 * A tree of moves in which each node holds one move and links to its parent and children, so the
 * chain from the moveless root down to a node is one move sequence. Trees grow through
 * AddChildMove. Point totals are summed upward to the root, and the best total is found by
 * recursing down to the leaves. A node's position can be saved as child indexes with GetPath and
 * resolved again with GetNodeForPath, also on a copy made by CopyDataTo.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BackGammon.Backend.Shared.Model
{
    public class MoveTreeNode
    {
        public MoveTreeNode Parent { get; set; }
        public List<MoveTreeNode> Children { get; set; }
        public MoveInfo Move { get; set; }

        public MoveTreeNode() : this(null, null)
        {

        }

        public MoveTreeNode(MoveTreeNode parent) : this(parent, null)
        {

        }

        public MoveTreeNode(MoveTreeNode parent, MoveInfo move)
        {
            Parent = parent;
            Children = new List<MoveTreeNode>();
            Move = move;
        }

        public override string ToString()
        {
            return $"{Move?.FromIndex}-{Move?.ToIndex}, {Children.Count} children";
        }

        public bool IsLeaf { get { return Children.Count == 0; } }

        public MoveTreeNode AddChildMove(MoveInfo move)
        {
            MoveTreeNode node = new MoveTreeNode(this, move);
            Children.Add(node);
            return node;
        }

        public void Clear()
        {
            // Empties every descendant's child list, not just this node's; the children keep their
            // Parent links.
            foreach (MoveTreeNode node in Children)
            {
                node.Clear();
            }

            Children.Clear();
        }

        public int CalcPointsUp()
        {

            int points = 0;
            // Stops at the first node with no Move, normally the root, so moves of 3 and 5 under
            // the root give 8.
            for (MoveTreeNode node = this; node != null && node.Move!=null; node = node.Parent)
            {
                points += node.Move.Points;
            }

            return points;

        }

        public int CalcMaxPointsDown()
        {
            // A leaf returns its full total from the root, so the result is the best complete
            // sequence through this node.
            if (Children.Count == 0)
            {
                return this.CalcPointsUp();
            }
            else
            {
                // Starting at 0 means a result is never below zero.
                int childMaxValue = 0;
                foreach (MoveTreeNode child in Children)
                {
                    int childValue = child.CalcMaxPointsDown();
                    childMaxValue = (childValue > childMaxValue) ? childValue : childMaxValue;
                }

                return childMaxValue;
            }
        }

        public List<int> GetPath()
        {
            List<int> path = new List<int>();
            for(MoveTreeNode node = this; node != null && node.Parent != null; node = node.Parent)
            {
                // Indexes are collected leaf to root, then reversed; the root yields an empty
                // path.
                path.Add(node.Parent.Children.IndexOf(node));
            }
            path.Reverse();
            return path;
        }

        public MoveTreeNode GetNodeForPath(List<int> path)
        {
            MoveTreeNode node = this;
            foreach (int childIndex in path)
            {
                // An index outside the child list throws.
                node = node.Children[childIndex];
            }
            return node;
        }

        internal void CopyDataTo(MoveTreeNode destination)
        {
            if (this.Move == null)
            {
                destination.Move = null;
            } else
            {
                destination.Move = new MoveInfo
                {
                    FromIndex = this.Move.FromIndex,
                    Points = this.Move.Points,
                    SequenceNumber = this.Move.SequenceNumber
                };
            }
            foreach (MoveTreeNode child in this.Children)
            {
                // Children are appended in source order, so paths match only if destination starts
                // with no children.
                MoveTreeNode childCopy = new MoveTreeNode(destination);
                destination.Children.Add(childCopy);
                child.CopyDataTo(childCopy);
            }
        }
    }
}
