using UnityEngine;

public class BuyGemsCards : MonoBehaviour {
  public UILabel Title;
  public UILabel SubTitle;
  public UIButton MoneyButton;
  public UILabel Money;
  public BuyGemsPanel parent;
  
  internal string productID;
  
  // Use this for initialization
  void Start () {}
  
  // Update is called once per frame
  void Update () {}
  
  /// <summary>
  /// The purchase coroutine runs on this card, so deactivating the card stops it.
  /// </summary>
  public void ClickButton()
  {
    SystemSFX.GetInstance().Play("SFX/System/ok");
    Debug.Log(" Buy Gems");
    StopCoroutine("Purchase");
    StartCoroutine(GameBiller.Purchase(productID));
  }
}
