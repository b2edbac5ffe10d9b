using UnityEngine;

/// <summary>
/// An AI decision tree (AI.SetupAIs builds the shared one). Evaluate walks it from the root for
/// one unit; the actions on the way fill the AI's note that AI.ExecuteThought then carries out.
/// </summary>
public class DecisionTree
{
    // Nodes may be shared between branches; a walk longer than this means a loop in the tree.
    private const int MaxSteps = 256;

    private DecisionTreeNode root;

    /// <summary>
    /// With no parent the node becomes the root; otherwise it becomes the parent's true or false
    /// child.
    /// </summary>
    public void AttachNode(DecisionTreeNode node, DecisionTreeNode parent, bool onTrue)
    {
        if (parent == null)
            root = node;
        else
            parent.SetNode(node, onTrue);
    }

    public void Evaluate(Unit ego)
    {
        DecisionTreeNode node = root;
        int steps = 0;
        while (node != null)
        {
            if (++steps > MaxSteps)
            {
                Debug.LogError("[DecisionTree] loop at " + node.debugComment);
                return;
            }
            node = node.Visit(ego);
        }
    }
}
