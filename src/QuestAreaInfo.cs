using UnityEngine;

/// <summary>
/// One area card in the legacy quest panel; clicking it opens that area's quest list.
/// </summary>
public class QuestAreaInfo : MonoBehaviour
{
    public int AreaID;
    public QuestPanel theParent;
    public UILabel nameLabel;

    void Start()
    {
        QuestGroupObject group = QuestGroupObject.GetQuestArea(AreaID);
        if (nameLabel != null && group != null)
            nameLabel.text = group.name;
    }

    void OnClick()
    {
        if (theParent != null)
            theParent.openQuestList(AreaID);
    }
}
