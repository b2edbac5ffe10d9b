using UnityEngine;

public class QuestTitleInfo : MonoBehaviour
{
    public int AreaID;
    public QuestPanel theParent;
    public UILabel NameLabel;
    public UILabel ContentLabel;

    /// <summary>
    /// Back button on the area title; returns to the tab's area list.
    /// </summary>
    public void BackArea()
    {
        theParent.backToCurrentTab();
    }

    // Use this for initialization
    void Start()
    {
    }

    // Update is called once per frame
    void Update()
    {
    }
}
