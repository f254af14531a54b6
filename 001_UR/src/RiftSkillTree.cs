using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The rift skills as a tree for the skill screens: the first skill is the hub, each of its
/// children starts a branch, and a branch's identity (its theme and colour) follows its order.
/// </summary>
public class RiftSkillTree
{
    public class Node
    {
        public RiftSkill skill;
        public Node parent;
        public List<Node> children = new List<Node>();
        public int depth;
        /// <summary>-1 for the hub.</summary>
        public int branch = -1;
        /// <summary>Row, set by the screen's layout.</summary>
        public float y;
    }

    public static readonly string[] IdentityNames = { "Fighter", "Explorer", "Leader", "Survivor" };
    public static readonly Color[] BranchColors = { new Color(0.93f, 0.33f, 0.31f), new Color(0.3f, 0.75f, 0.95f), new Color(1f, 0.78f, 0.25f), new Color(0.45f, 0.85f, 0.45f) };
    public static readonly Color HubColor = new Color(0.85f, 0.85f, 0.9f);
    public static readonly Color SignalColor = new Color(1f, 0.95f, 0.55f);

    public Node Root { get; private set; }
    public Node[] BranchRoots { get; private set; }
    public int BranchCount { get { return BranchRoots.Length; } }
    /// <summary>The identity index of each branch.</summary>
    public int[] BranchIdentity { get; private set; }

    public static RiftSkillTree Build(RiftSkill first)
    {
        RiftSkillTree tree = new RiftSkillTree();
        tree.Root = Add(first, null, 0, -1);
        BranchesOf(tree);
        return tree;
    }

    static Node Add(RiftSkill skill, Node parent, int depth, int branch)
    {
        Node n = new Node { skill = skill, parent = parent, depth = depth, branch = branch };
        for (int i = 0; i < skill.Skills.Count; i++)
            n.children.Add(Add(skill.Skills[i], n, depth + 1, parent == null ? i : branch));
        return n;
    }

    static void BranchesOf(RiftSkillTree tree)
    {
        tree.BranchRoots = tree.Root.children.ToArray();
        tree.BranchIdentity = new int[tree.BranchRoots.Length];
        for (int b = 0; b < tree.BranchIdentity.Length; b++) tree.BranchIdentity[b] = b % IdentityNames.Length;
    }

    /// <summary>The identity of the node's branch, -1 for the hub.</summary>
    public int IdentityOf(Node n)
    {
        return n == null || n.branch < 0 || n.branch >= BranchIdentity.Length ? -1 : BranchIdentity[n.branch];
    }

    public Color BranchColor(int branch)
    {
        return branch < 0 || branch >= BranchIdentity.Length ? HubColor : BranchColors[BranchIdentity[branch] % BranchColors.Length];
    }

    public static bool IsUnlocked(Node n, RiftPlayer rp)
    {
        return n != null && rp != null && rp.UnlockedSkillsIDs.Contains(n.skill.ID);
    }

    /// <summary>Not unlocked yet and its parent is; the skill points are not tested (the screens test them).</summary>
    public static bool IsAvailable(Node n, RiftPlayer rp)
    {
        return n != null && rp != null && !IsUnlocked(n, rp)
            && (n.parent == null || IsUnlocked(n.parent, rp));
    }
}
