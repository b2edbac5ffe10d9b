/*
 * Shows a reward popup with a caption, a chest icon and a reward object. Awake stores the instance
 * in the static ins field so other code can reach the most recently awakened panel. Show works out
 * the name and chest tier from the reward type and id. ShowPickPkg and ShowGiftPkg take the tier
 * and a DropItem directly. Close hides the panel after one second, OnEnable restores its alpha and
 * Update keeps the light object spinning.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Holoville.HOTween;

public class GetItemPanel : MonoBehaviour
{
    public static GetItemPanel ins;

    public GameObject pickTitle;
    public GameObject firstTitle;

    public UILabel label;
    public UISprite icon;
    public UISprite icon2;

    public UIPanel panel;
    public UIPanel childPanel;

    public UIBattleRewardObject rewardObj;

    public GameObject light;

    void Awake()
    {
        ins = this;
    }

    /// <summary>
    /// For types other than Item, Skill or Gold, the name stays empty and rare stays 0, which gives
    /// tier 1 below.
    /// </summary>
    public void Show(ObjectType type, int id, int num)
    {
        string name = string.Empty;
        int rare = 0;
        if (type == ObjectType.Item)
        {
            name = Caption.GetItemCaption((ShopItemType)type, id, CaptionType.Name);
            ItemDataObject itemData = ClientData.GetItemData(id);
            rare = itemData.rare;
        }
        else if (type == ObjectType.Skill)
        {
            name = Caption.GetItemCaption((ShopItemType)type, id, CaptionType.Name);
            Skill skill = Skill.GetSkill(id);
            rare = skill.Rare;
        }
        else if (type == ObjectType.Gold)
        {
            name = Caption.Get(("Gold"));
            rare = 1;
        }

        // Maps rarity to one of three chest tiers: 5 and up gives 3, 3 to 4 gives 2, and anything
        // lower gives 1. For example, rare 4 gives "chest_2".
        if (rare >= 5)
        {
            rare = 3;
        }
        else if (rare >= 3)
        {
            rare = 2;
        }
        else
        {
            rare = 1;
        }

        label.text = "得到了 " + name + " x " + num.ToString();
        icon.spriteName = "chest_" + rare.ToString();

        DropItem di = new DropItem();
        // For types outside these five cases, di.type is left unset.
        switch (type)
        {
            case ObjectType.Item: di.type = "item"; break;
            case ObjectType.Gold: di.type = "gold"; break;
            case ObjectType.Gem: di.type = "gem"; break;
            case ObjectType.Skill: di.type = "skill"; break;
            case ObjectType.Unit: di.type = "unit"; break;
        }

        di.value = id;
        di.amount = num;
        rewardObj.SetupData(di);
        // This variant hides the reward's name label, because the caption above already contains
        // the name.
        rewardObj.NameLabel.gameObject.SetActive(false);
        pickTitle.SetActive(false);
        firstTitle.SetActive(true);
        gameObject.SetActive(true);
    }

    public void ShowPickPkg(int rewardRare, DropItem item)
    {
        SetHigherDepth();
        pickTitle.SetActive(true);
        firstTitle.SetActive(false);

        label.text = Caption.Get("PickItemAtBattleCaption");
        
        icon.spriteName = "chest_" + rewardRare.ToString();
        icon2.spriteName = icon.spriteName;
        // The second icon uses the same sprite but sits at a different x than in ShowGiftPkg.
        icon2.transform.localPosition = new Vector3(350, 180, 0);
        rewardObj.SetupData(item);
        rewardObj.NameLabel.gameObject.SetActive(true);
        // The panel becomes visible after a 0.3s delay through Invoke, while ShowGiftPkg shows it
        // at once.
        Invoke("ActiveSelf", 0.3f);
    }

    public void ShowGiftPkg(int rewardRare, DropItem item)
    {
        SetHigherDepth();
        pickTitle.SetActive(false);
        firstTitle.SetActive(true);

        label.text = Caption.Get("FirstCompleteRewardCaption");
        
        icon.spriteName = "chest_" + rewardRare.ToString();
        icon2.spriteName = icon.spriteName;
        icon2.transform.localPosition = new Vector3(280, 180, 0);
        rewardObj.SetupData(item);
        rewardObj.NameLabel.gameObject.SetActive(true);
        gameObject.SetActive(true);
    }

    public void Close()
    {
        if (panel == null)
            return;
        StartCoroutine(closing());
    }

    /// <summary>
    /// The panel is deactivated one second after Close is called; OnEnable resets alpha when it is
    /// shown again.
    /// </summary>
    IEnumerator closing()
    {
        TweenParms parms = new TweenParms().Ease(EaseType.EaseInOutQuad).Prop("alpha", 0);
        yield return new WaitForSeconds(1f);
        gameObject.SetActive(false);
    }

    public void SetHigherDepth()
    {
    }

    void ActiveSelf()
    {
        gameObject.SetActive(true);
    }

    /// <summary>
    /// Each time the panel is shown, its alpha goes back to fully opaque.
    /// </summary>
    void OnEnable()
    {
        if (panel != null)
            panel.alpha = 1f;
    }

    void Start()
    {

    }

    void Update()
    {
        // The light turns 90 degrees per second around z, independent of frame rate.
        light.transform.Rotate(new Vector3(0, 0, Time.deltaTime * 90));
    }
}
