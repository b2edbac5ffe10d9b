/*
 * Shows the achievement title of the FriendCard above this object, read every frame: a title ID of
 * -1 or below empties the label, and any other ID becomes its caption name.
 */
using UnityEngine;

public class UIAchievementTitleLabel : MonoBehaviour
{
    public UILabel label;
    private FriendCard friendCard;
    private int currentID = -1;

    // Use this for initialization
    void Awake()
    {
        // Falls back to a UILabel on this same object when none is assigned.
        if(label == null)
        {
            label = GetComponent<UILabel>();
        }
        friendCard = GetComponentInParent<FriendCard>();
    }

    // Use this for initialization
    void Start()
    {
    }

    // Update is called once per frame
    void Update()
    {
        if (label != null && friendCard != null)
        {
            if (friendCard.titleID != currentID)
            {
                if (friendCard.titleID <= -1)
                {
                    label.text = string.Empty;
                }
                else
                {
                    label.text = Caption.GetAchievementTitleName(friendCard.titleID);
                }
            }
        }
    }

    void OnEnable()
    {
    }
}
