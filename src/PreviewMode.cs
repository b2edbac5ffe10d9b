/*
 * Drives a model preview scene: once master data and config are loaded, it fills unitList from the
 * unit prefabs on disk, shows model 2000 in SceneRoot and lets the weapon and skill panels be
 * toggled. The weapon list is rebuilt from the current unit's weapon types when the weapon panel
 * is opened for a unit other than the one last listed. The static skill and class tables are read
 * from JSON text on first use and then kept for the life of the process.
 */
using UnityEngine;
using LitJson;
using System.Collections;
using System.Collections.Generic;

public class PreviewMode : MonoBehaviour
{
	private static PreviewMode _instance;
	public CameraMovement MainCamera;
	public GameObject WeaponPanel;
	public GameObject SkillPanel;
	public UISprite WeaponChecked;
	public UISprite SkillChecked;
	public GameObject SkillPositon;
	public ModelRoot SceneRoot;
	public UICamera UICamera;
	public ChangeUnitPanel UnitPanel;

	private bool weaponPanelVisible = true;
	private bool skillPanelVisible = true;
	
	public	List<int> unitList;
	public	static List<SkillDataObject> StaticSkillDataObj;
	public static List<ClassObject> StaticClassData;
	
	public static PreviewMode instance
	{
		get
		{
			// The lookup result is cached; if no PreviewMode exists, each access searches again
			// and returns null.
			if (_instance == null)
			{
				_instance = GameObject.FindObjectOfType<PreviewMode>();
			}
		
			return _instance;
		}
	}
	
	void Awake () {
		this.StopCoroutine("StartSetupPreviewMode");
		this.StartCoroutine ("StartSetupPreviewMode");
	}
	
	IEnumerator StartSetupPreviewMode()
	{
		// Each yield puts the next step one frame later: data and config first, then the unit
		// list, then the first model.
		yield return null;
		ClientData.instance.SetupMasterData();
		ClientData.instance.SetupConfig();
		yield return null;
		LoadModelList();
		yield return null;
		SceneRoot.ChangeModel(2000);
		// Both visibility flags start true, so these toggles hide both panels and their check
		// marks once setup ends.
		ControlWeaponPanel ();
		ControlSkillPanel ();
		
	}
	
	public void ControlWeaponPanel () {
		weaponPanelVisible = !weaponPanelVisible;
		WeaponChecked.gameObject.SetActive(weaponPanelVisible);
		WeaponPanel.gameObject.SetActive(weaponPanelVisible);
	}
	
	public void ControlSkillPanel () {
		skillPanelVisible = !skillPanelVisible;
		SkillChecked.gameObject.SetActive(skillPanelVisible);
		SkillPanel.gameObject.SetActive(skillPanelVisible);
	}
	
	/// <summary>
	/// Unit ID whose weapons were last put in the list; because it starts at 0, the first
	/// showWeapon for any nonzero unit rebuilds the list.
	/// </summary>
	int lastUnitId=0;
	public void showWeapon(){
		GameObject skillList = SkillPanel.gameObject;
		if(!WeaponChecked.gameObject.active){
			WeaponPanel.gameObject.SetActive(true);
			WeaponChecked.gameObject.SetActive(true);
			SkillPreviewPanel skill = skillList.GetComponent<SkillPreviewPanel>();
			if(skill.isSkillOpen){
				skill.OpenSkillList();
			}
			// updateWeapon runs only when the unit has changed, because it clears and recreates
			// every list child.
			if(lastUnitId != SceneRoot.UnitID){
				updateWeapon();
				lastUnitId = SceneRoot.UnitID;
			}
		}else{
			WeaponPanel.gameObject.SetActive(false);
			WeaponChecked.gameObject.SetActive(false);
		}
	}
	public void enableWeaponList(bool eanble){
		WeaponPanel.gameObject.SetActive(eanble);
		WeaponChecked.gameObject.SetActive(eanble);
	}
	
	public void updateWeapon(){
		GameObject weaponList = WeaponPanel.gameObject;
		if(!weaponList.gameObject.active){
			return;
		}
		UnitDataObject udo = ClientData.GetUnitData(SceneRoot.UnitID);
		
		List<WeaponDesignData> weapons = new List<WeaponDesignData>(); 
		
		// With no unit data or no weapon types, the existing list is left as it is.
		if(udo == null || udo.weapon_type == null){
			return;
		}
		
		// Weapons are appended type by type in weapon_type order, so the list is grouped by type.
		udo.weapon_type.ForEach(delegate(int type) {
			List<WeaponDesignData> _weapons = ClientData.instance.weaponDesignTable.getWenponsByType(type);
			weapons.AddRange(_weapons);
		});
		
		WeaponList listChild = weaponList.GetComponent<WeaponList>();
		listChild.clearList();
		
		foreach(var weapon in weapons){
			listChild.createSkillChild(weapon);
		}
		
		listChild.scrollView.ResetPosition();
		listChild.updateList();
	}
	public void changeWeapon(WeaponDesignData weapon){
		SceneRoot.ChangeModelEquip(weapon);
	}
	private void LoadModelList () {
		
		LanguageLoader.GetInstance().InitLanguageFile();

		unitList = new List<int>();
		string path = Application.dataPath + "/Bundles/Resources/Unit/";
		if (string.IsNullOrEmpty(path) || !System.IO.Directory.Exists(path)) {
			Debug.LogWarning(" path [ " + path + " ] exists : " + System.IO.Directory.Exists(path));
			return;
		}

		// Each prefab name must be a plain integer; for example, .../Unit/2000.prefab becomes 2000
		// once the folder and extension are stripped. IDs 0 and 1 go ahead of them, but only when
		// at least one prefab exists.
		string[] unitFolder = System.IO.Directory.GetFiles(path, "*.prefab");
		if (unitFolder.Length < 1) {
			return;
		}
		
		unitList.Add(0);
		unitList.Add(1);
		foreach (var item in unitFolder) {
			string unitStr = item.Replace(path, string.Empty);
			unitStr = unitStr.Replace(".prefab", string.Empty);
			unitList.Add(System.Convert.ToInt32(unitStr));
		}
	}
	
	
	public static void InitialStaticSkillDataObj()
	{
		string str = AssetManager.GetInstance().LoadTXT("StaticData/Skill.txt");
		StaticSkillDataObj = JsonMapper.ToObject<List<SkillDataObject>>(str);
		
	}
	
	public static SkillDataObject GetSkillObj(int id)
	{
		// Loaded on first request; id is used as a list index, so it must lie in 0..Count-1 of the
		// JSON array.
		if(StaticSkillDataObj == null)
		{
			InitialStaticSkillDataObj();
		}
		return StaticSkillDataObj[id];
	}
	
	public static void InitialClassData()
	{
		string str = AssetManager.GetInstance().LoadTXT("StaticData/Class.txt");
		StaticClassData = JsonMapper.ToObject<List<ClassObject>>(str);
	}
	
	public static ClassObject GetClassObj(int _class)
	{
		// Same lazy load as the skill table; _class is a list index into the JSON array.
		if(StaticClassData == null)
		{
			InitialClassData();
		}
		return StaticClassData[_class];
	}
}
