/*
 * Shows the gem store. Each time it is enabled it resets the scroll and tweens the character art
 * in, fading from transparent and sliding in from 100 units left over half a second.
 * updateGemsCardsList creates one card per GameBiller record, carrying its title, subtitle, price
 * and product ID. Close plays the cancel sound, hides the panel and closes the lobby message box.
 */
using UnityEngine;
using Holoville.HOTween;

public class BuyGemsPanel : MonoBehaviour {
  
  public UITexture CharacterTexture;
  public GameObject ItemPrefab;
  public UIGrid ItemGrid;
  public System.Collections.Generic.List<BuyGemsCards> BuyGemsCards;
  public UIScrollView scrollViewUI;
  internal System.Collections.Generic.Dictionary<string, GameBillerRecord> data;
  
  private Vector3 originalPosTex;
  
  void Awake()
  {
    // Stored once, so every reopening slides the art back to the same resting spot.
    originalPosTex = CharacterTexture.transform.localPosition;
  }
  
  // Update is called once per frame
  void Update () {}
  
  void OnEnable()
  {
    if (scrollViewUI == null)
    {
      Debug.Log(" Referrence UIScrollView");
      scrollViewUI = GetComponentInChildren<UIScrollView>(); 
    }

    if (scrollViewUI != null)
      scrollViewUI.ResetPosition();
    
    CharacterTexture.alpha = 0;
    TweenParms tP = new TweenParms();
    tP.Ease(EaseType.EaseInOutSine);
    tP.Prop("alpha",1);
    HOTween.To(CharacterTexture,0.5f,tP);
    
    tP = new TweenParms();
    // For example, a resting x of 200 starts the slide at 100 and tweens it back to 200.
    CharacterTexture.transform.localPosition = new Vector3(originalPosTex.x - 100f,originalPosTex.y,originalPosTex.z);
    tP.Prop("localPosition",originalPosTex);
    HOTween.To(CharacterTexture.transform,0.5f,tP);
  }
  
  public void updateGemsCardsList()
  {
    data = GameBiller.GetData();
    if (data==null) { Debug.Log("No data"); return; }
    int i = 0;
    foreach (System.Collections.Generic.KeyValuePair<string, GameBillerRecord> kvp in data)
    {
      // i only advances when a card is created, so records and cards stay paired.
      BuyGemsCards[i] = GenGemsCard();
      if (BuyGemsCards[i]!=null) 
      {
        BuyGemsCards[i].Title.text = kvp.Value.title;
        BuyGemsCards[i].SubTitle.text = kvp.Value.subTitle;
        BuyGemsCards[i].Money.text = kvp.Value.money + " " + Caption.Get("Money");
        BuyGemsCards[i].productID = kvp.Key;
        i++;
      }
    }
    // The grid lays itself out on its next update rather than at once.
    ItemGrid.repositionNow = true;
  }
  
  public BuyGemsCards GenGemsCard()
  {
    GameObject go = Instantiate(ItemPrefab) as GameObject;
    go.transform.parent = ItemGrid.transform;
    go.transform.localScale = new Vector3(1f,1f,1f);
    BuyGemsCards tempCard = go.GetComponent<BuyGemsCards>();
    tempCard.parent = this;
    BuyGemsCards.Add(tempCard);
    return tempCard;
  }

  public void Close()
  {
    SystemSFX.GetInstance().Play("SFX/System/cancel");
    gameObject.SetActive(false);
    LobbyMode.instance.CloseMsgBox(null);
  }
}
