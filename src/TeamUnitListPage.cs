/*
 * Shows the team unit list with a portrait panel and refreshes the unit cap label every frame.
 * OnOpen opens the embedded list page's URL and OnClose closes it, and OpenUnitDetailPage fills
 * the unit detail page for a given unit id.
 */
using UnityEngine;

public class TeamUnitListPage : UIFramePage {
	public SelectListPage listPage;
	
	public UILabel UnitCapLabel;
	public SwitchContentPage RightPage;
	public int maxUnit;

	// Use this for initialization
	void Start () {
	}
	
	// Update is called once per frame
	void Update () {
		// maxUnit is passed back into UpdateUnitCap each frame and replaced by its result.
		maxUnit = BaseLobbyMode.UpdateUnitCap(UnitCapLabel, maxUnit);
	}
	
	public override void OnOpen(string[] param) {
		UIFrameManager.GoURL(listPage.URL);
		SwitchContentPage.SetupPortraitGossip(RightPage, ListType.Units);
		base.OnOpen(param);
	}
	
	public override void OnClose() {
		UIFrameManager.CloseURL(listPage.URL);
		base.OnClose();
	}
	
	public void OpenUnitDetailPage(int id) {
		UIFramePage pg = UIFrameManager.GetPageFromURL("/unitdetailpage/");
		UnitDetailPage detaipg = pg.GetComponent<UnitDetailPage>();
		if(detaipg!=null) {
			detaipg.Setup(id, UnitCardType.fullForTeam,false, null, string.Empty);
		}
	}
}
