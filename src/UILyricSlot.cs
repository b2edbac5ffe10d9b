/*
 * One lyric line of a spell. Setup finds the spell, either given or looked up by id in static
 * data, shows the lyric text and, if the lyric is among the spell's lost ones, records the item
 * that unlocks it. Refresh shows either the text or the uncomplete texture, depending on whether
 * that item is in the spell's collection. A click asks to use the item if the player owns it;
 * confirming sends AddCollection to the server, fetches the spell data again and refreshes.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

public class UILyricSlot : MonoBehaviour {
	public UITexture uncomplete;
	public UILabel label;
	public int itemID;
	private int spellID;
	/// <summary>
	/// -1 marks the slot as not set up; Refresh does nothing while it is negative.
	/// </summary>
	private int lyricIdx = -1;
	// Use this for initialization
	void Start () {
	}
 
	// Update is called once per frame
	void Update () {
		
	}
	
	public void Setup(int spID, int lyIdx, SpellObject spellObj = null)
	{
		spellID = spID;
		lyricIdx = lyIdx;
		// A negative id stores the values and returns before anything is shown or activated.
		if(lyricIdx < 0 || spellID < 0)
			return;
		if (spellObj == null)
		{
			SpellObject[] SObjs = ClientData.instance.StaticSpellData;
			for (int i = 0; i < ClientData.instance.StaticSpellData.Length; ++i)
			{
				if(SObjs[i].id == spellID)
				{
					spellObj = SObjs[i];
					break;
				}
			}
		}
		label.text = spellObj.lyrics[lyricIdx];
		
		gameObject.SetActive(true);
		uncomplete.enabled = false;
		// -1 means the lyric is not lost; Refresh then returns, leaving the label as is and the
		// texture disabled.
		itemID = -1;
		// lostLyrics and pagingCollection are parallel lists: with lostLyrics [2,5],
		// pagingCollection [101,102] and lyricIdx 5, itemID becomes 102.
		for(int i=0;i<spellObj.lostLyrics.Count; i++)
		{
			if(spellObj.lostLyrics[i] == lyricIdx)
			{
				itemID = spellObj.pagingCollection[i];
				break;
			}
		}
		Refresh();
	}
	
	public void Refresh()
	{
		if(lyricIdx < 0 || spellID < 0 || itemID < 0)
			return;
		var collectedItems = SpellPage.GetCollection(spellID);
		bool unlocked = false;
		if (collectedItems != null)
		{
			// Unlocked only if the item id is in the collection; a null collection counts as
			// locked.
			unlocked = collectedItems.Contains(itemID);
		}
		label.enabled = unlocked;
		uncomplete.enabled = !unlocked;
	}
	
	void OnClick()
	{
		ButtonSFX.ins.Ok();
		bool itemExist = false;
		// Checks every inventory item for a match with itemID.
		foreach(var i in ClientData.instance.UserData.items)
		{
			if(i.id == itemID)
				itemExist = true;
		}
		if (itemExist)
		{
			
			var msg2 = string.Format(Caption.Get("SpellBookUseItem"), Caption.Get("Item_" + itemID));
			// The coroutine runs on CoroutineHub's instance, so it keeps running even if this
			// slot's object is deactivated.
			BaseLobbyMode.instance.OpenMsg(Caption.Get("SpellBookCaption"), msg2, (GameObject go)=>{CoroutineHub.GetInstance().StartCoroutine(AddCollection());});
		}
		else
		{
			var msg = string.Format(Caption.Get("SpellBookNeedItem"), Caption.Get("Item_" + itemID));
			BaseLobbyMode.instance.OpenMsg(Caption.Get("SpellBookCaption"), msg);
		}
	}
	
	
	IEnumerator AddCollection()
	{
		BaseLobbyMode.instance.OpenConnectingPage();
		ServerResponseObject SRO = new ServerResponseObject();
		var param = new Dictionary<string, object>();
		param.Add("itemID", itemID);
		IEnumerator call = ServerUtil.RESTCall("AddCollection", param, SRO);
		while (call.MoveNext())
			yield return call.Current;
		// On failure it logs, closes the connecting page and stops without refreshing.
		if (SRO.IsFailed)
		{
			Debug.Log("Failed!");
			BaseLobbyMode.instance.CloseConnectingPage();
			yield break;
		}
		// Fetching the spell data again lets Refresh see the newly added item.
		call = SpellPage.Fetch(true);
		while (call.MoveNext())
			yield return call.Current;
		BaseLobbyMode.instance.CloseConnectingPage();
		Refresh();
	}
}
