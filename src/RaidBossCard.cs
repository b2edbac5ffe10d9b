/*
 * Displays one selectable raid boss in a boss list: quest name, recommended level, action-point
 * cost and picture, taken from the QuestObject passed to Setup. SetChoose marks or dims the card
 * when the owning list changes the selection.
 */
using System;
using UnityEngine;

public class RaidBossCard : MonoBehaviour
{
    public UILabel QuestNameLabel;
    public UILabel RecommandLvLabel;
    public UISprite ChooseSprite;
    public int APCost;
    public int bossID;
    public int groupID;
    public UITexture texture;

    // Use this for initialization
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {

    }

    public void Setup(int id, int groupID, QuestObject quest, Texture2D img)
    {
        bossID = id;
        this.groupID = groupID;
        texture.mainTexture = img;
        // A non-empty nameOR overrides the captioned quest name.
        if(!String.IsNullOrEmpty(quest.nameOR))
        {
            QuestNameLabel.text = quest.nameOR;
        }
        else
        {
            QuestNameLabel.text = LanguageLoader.GetInstance().GetCaption(quest.name);
        }
        // The first entry of the quest's levels is shown as the recommended level.
        RecommandLvLabel.text = quest.levels[0].ToString();
        APCost = quest.cost;
    }

    public void SetChoose(bool isChoose, bool needAlpha)
    {
        if (ChooseSprite != null)
            ChooseSprite.gameObject.SetActive(isChoose);
        if (texture != null)
            texture.alpha = needAlpha ? 0.58f : 1f;
    }
}
