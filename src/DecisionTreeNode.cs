/// <summary>
/// One node of an AI decision tree. When the walk reaches it, its action (if any) runs first,
/// then its criterion picks the child to go on to: trueNode when it holds, falseNode otherwise.
/// A missing child ends the walk there.
/// </summary>
public class DecisionTreeNode
{
    public EvaluationDelegate criterion;
    public System.Action<Unit> action;
    public string debugComment = string.Empty;

    public DecisionTreeNode trueNode;
    public DecisionTreeNode falseNode;

    public void SetNode(DecisionTreeNode node, bool onTrue)
    {
        if (onTrue)
            trueNode = node;
        else
            falseNode = node;
    }

    /// <summary>
    /// Runs this node for the unit and returns the child to visit next, or null.
    /// </summary>
    public DecisionTreeNode Visit(Unit ego)
    {
        if (action != null)
            action(ego);

        bool result = criterion != null && criterion(ego);
        return result ? trueNode : falseNode;
    }
}
