/*
 * Drives the battle HUD's turn banner, chest slots and passive skill popups. Awake finds the
 * banner and expects three chest slots, OnEnable hides every chest, and AddChest fills one slot by
 * index. ChangeTurn shows the banner for the given side and keeps turnChanging raised until its
 * 1.7-second coroutine ends.
 */
using UnityEngine;
using System.Collections;

public class PanelInfomation : UnityEngine.MonoBehaviour {
	public UILabel	ActionTipCaption;
	public UILabel	ActionCaption;
	public UILabel	TurnCaption;
	public UILabel	ChangeTurnCaption;
	public GameObject	PlayerTurnObj;
	public GameObject	EnemyTurnObj;
	public GameObject	NeutralTurnObj;
	public GameObject	GuestTurnObj;
	public UILabel	BattleInfoLabel;

	private GameObject turnObj;
	public Animator	turnAnim;

	public ActionList actionList;

	public TipsHintBox pSkillActiveHit1;
	public TipsHintBox pSkillActiveHit2;

	public UISprite[]	chestSprites;

	public Camera		UICamera;

	public UIPassiveSkillActive pSkillActive;

	void Awake()
	{
		turnObj = ChangeTurnCaption.transform.parent.gameObject;
		turnObj.SetActive(false);

		if(null == chestSprites || chestSprites.Length != 3)
		{
			Debug.LogError("No chest sprite!!");
		}
	}

	void OnEnable()
	{
		foreach(UnityEngine.Component sp in chestSprites)
		{
			sp.gameObject.SetActive(false);
		}
	}

	/// <summary>
	/// count is the 0-based slot. Rarity 5 and up shows chest_3, 3 to 4 shows chest_2, and below 3
	/// shows chest_1, so rarity 4 in slot 1 sets chestSprites[1] to chest_2.
	/// </summary>
	public void AddChest(int count, int rarity)
	{
		if(count >= chestSprites.Length) 
		{
			Debug.LogError("Not enough chest sprite!");
			return;
		}

		if(rarity >= 5) {
			rarity = 3;
		} else if(rarity >= 3) {
			rarity = 2;
		} else {
			rarity = 1;
		}

		chestSprites[count].spriteName = "chest_"+rarity;
		chestSprites[count].gameObject.SetActive(true);
	}

	public void ReEnableChestSprites(int count)
	{
		// Only counts from 1 up to the number of slots are accepted; the first count slots are
		// shown again with their current sprites.
		if(count <= 0 || count > chestSprites.Length) 
		{
			return;
		}

		for(int i = 0; i < count; i++)
		{

			chestSprites[i].gameObject.SetActive(true);
		}
	}

	public void SetPassiveSkills(int id1 = -1, int id2 = -1)
	{
		if(id1 > 0)
		{
			UIPSkillPanel.instance.Show(id1, 0);
		}

		if(id2 > 0)
		{
			UIPSkillPanel.instance.Show(id2, 0);
		}
	}

	void Start()
	{
		SceneController.GetInstance().panelInfo = this;
		BattleInfoLabel.text = Caption.Get("BattleInfo");
	}

	void Update()
	{
	}

	public void ChangeTurn(int type, string caption)
	{
		turnChanging = true;
		_turn_type = type;
		PlayerTurnObj.SetActive(false);
		EnemyTurnObj.SetActive(false);
		NeutralTurnObj.SetActive(false);
		GuestTurnObj.SetActive(false);
		
		// Type 0 shows the player banner, 1 guest, 2 neutral and 3 enemy; type 4 or any other
		// value shows no banner, only the caption.
		if(type == 0)
		{
			PlayerTurnObj.SetActive(true);
		}
		else if(type == 3)
		{
			EnemyTurnObj.SetActive(true);
		}
		else if(type == 1)
		{
			GuestTurnObj.SetActive(true);
		}
		else if(type == 2)
		{
			NeutralTurnObj.SetActive(true);
		}
		else if(type == 4)
		{
		}

		ChangeTurnCaption.text = caption;

		turnObj.SetActive(true);
		turnAnim.SetBool("start", true);
		
		StartCoroutine(_ChangeTurn());
		
		SystemSFX.GetInstance().Play("SFX/Trun");
	}

	IEnumerator _ChangeTurn()
	{
		// turnChanging stays true for these 1.7 s plus one more frame after the banner hides.
		yield return new WaitForSeconds(1.7f);

		turnAnim.SetBool("start", false);
		turnObj.SetActive(false);
		yield return null;
		
		
		turnChanging = false;
	}

	private int _turn_type = 0;
	public bool turnChanging = false;
}
