/*
 * Drives an editor screen for dialogue event files, kept as a list of EventNode entries in
 * dialogArr. Opening or creating a file builds a fresh EventMode2 preview from a prefab. Every
 * structural edit (add, remove, reorder) rebuilds the JSON text with getDialogStr and passes it to
 * the preview's updateList, then refreshes the card list and the speaker-name popup. Field edits
 * go to both dialogArr and the preview's EventQueue at the same index. Saving commits the current
 * entry first, then writes the JSON to the Event resources folder.
 */
using System.IO;
using System.Text;
using LitJson;
using UnityEngine;
using System;
using System.Collections.Generic;

public class EventEditor:MonoBehaviour
{
	
	/// <summary>
	/// Filled on first access by searching the scene, so the getter returns null if no EventEditor
	/// exists.
	/// </summary>
	static EventEditor _instance;
	public static EventEditor instance { get {
			if (_instance == null)
				_instance = FindObjectOfType (typeof(EventEditor)) as EventEditor;
			return _instance;
		}
	}

	public Camera Camera;
	public GameObject skillPanel;
	public GameObject dialogPanel;
	public UIInput FileName;

	/// <summary>
	/// Not read by any method here; openFiel's parameter of the same name hides it.
	/// </summary>
	private string eventID="1_1b";

	public UIInput faceid;
	public UIInput background;
	public UIPopupList musicList;
	public UIInput musicFilter;
	public UILabel musicLab;
	public UIToggle sound;

	public List<string> fileList;

	public EventMode2 em;
	public List<EventNode> dialogArr;
	public UIPopupList commandList;
	public UILabel commandLab;
	public UIPanel detailpanel;
	public UIPanel cmdpanel;

	// Use this for initialization
	void Start ()
	{
		updateMusicList ();
		EventDelegate.Add (musicList.onChange, onMusic);
		EventDelegate.Add (commandList.onChange,onCommand);
		EventDelegate.Add ( nameList.onChange, onName );
		EventDelegate.Add (musicFilter.onChange, updateMusicList);
		
		nameList.Clear ();
		_addNewName ("null");
	}

	void updateMusicList ()
	{
		// Rebuilt on every filter change: "null" first, then each BGM mp3 whose bare name contains
		// the filter text anywhere, e.g. filter "bat" keeps "battle_01" and "combat".
		musicList.Clear ();
		musicList.AddItem ("null");
		foreach (string path in Directory.GetFiles(Application.dataPath + "/Bundles/Resources/BGM", "*.mp3" )) {
			// Splits on either separator, so the file name comes out right on Windows and elsewhere.
			string[] pathArr = path.Split ('\\', '/');
			string file = pathArr [pathArr.Length - 1];
			file = file.Replace (".mp3" , string.Empty);
			if (musicFilter.value == string.Empty || file.IndexOf (musicFilter.value) > -1)
				musicList.AddItem (file);
		}
	}

	void onMusic ()
	{
		musicLab.text = UIPopupList.current.value;
	}
	
	void onName()
	{
		selectName.text = UIPopupList.current.value;
		if(em!=null)
			em.NameLabel.text = UIPopupList.current.value;
	}
	
	void onCommand()
	{
		commandLab.text = UIPopupList.current.value;
	}

	public UIInput InputSearch;
	
	public UIPopupList nameList;
	public UIInput newName;
	public UILabel selectName;
	
	public void addNewName()
	{
		_addNewName (newName.value);

	}
	
	/// <summary>
	/// Ignores empty strings and names already in the popup, so each speaker appears only once
	/// however many entries use it.
	/// </summary>
	public void _addNewName(string _name)
	{
		if(_name!=string.Empty)
		{
			bool same=false;
			foreach(string name in nameList.items)
			{
				if(name == _name)
				{
					same = true;
					break;
				}
			}
			if(!same)
				nameList.AddItem (_name);
		}

	}

	public void removeNewName()
	{
		nameList.items.Remove (nameList.value);
		nameList.itemData.Remove (nameList.value);
	}
	
	/// <summary>
	/// Index of the entry last selected in the card list; editMessage returns the preview to it,
	/// and up and down move it with the swapped entry.
	/// </summary>
	int lastIndex = 0;

	public void openDialog (int index)
	{
		em.jump (index);
	}

	/// <summary>
	/// Loads one entry into the input fields and highlights its card. Empty music or command fields
	/// show the placeholder texts "music" and "command", which editMessage turns back into empty
	/// strings. The sound toggle is on whenever the sound field is non-empty.
	/// </summary>
	public void selectCurrectDIalog (int index)
	{
		DialogListPanel DialogListPanel = dialogPanel.GetComponent<DialogListPanel> ();
		foreach (DialogCard temp in DialogListPanel.skillList) {
			temp.skillName.color = new Color (255f, 255f, 255f);
		}
		DialogListPanel.skillList [index].skillName.color = new Color (255f, 0f, 0f);
		lastIndex = index;
		
		faceid.value = dialogArr [index].faceID.ToString ();
		background.value = dialogArr [index].background;
		if (dialogArr [index].music == null || dialogArr [index].music == string.Empty) {
			musicLab.text = "music";
		} else {
			musicLab.text = dialogArr [index].music;
		}
		if (dialogArr [index].command == null || dialogArr [index].command == string.Empty) {
			commandLab.text = "command";
		} else {
			commandLab.text = dialogArr [index].command;
		}
		if (dialogArr [index].sound == null || dialogArr [index].sound == string.Empty) {
			sound.value = false;
		} else {
			sound.value = true;
		}
		if (dialogArr [index].name != null && dialogArr [index].name != string.Empty) {
			selectName.text = dialogArr [index].name;
		} else {
			selectName.text = "...";
		}
		cg.value = dialogArr [index].cg;
	}

	public UIInput cg;

	/// <summary>
	/// Copies the inputs into the entry the preview is showing, at index em.count - 1, in both
	/// dialogArr and em.EventQueue so the two stay equal without reparsing. Placeholders "music",
	/// "command" and "null" become empty strings, and a ticked sound toggle is stored as "Block".
	/// faceid must hold an integer, or Convert.ToInt32 throws.
	/// </summary>
	public void editMessage ()
	{
		
		
		if (em == null)
			return;
		string text = em.fixText ();
		dialogArr [em.count - 1].message = text;
		string name = em.fixName ();
		dialogArr [em.count - 1].name = name;
		
		em.EventQueue [em.count - 1].faceID = dialogArr [em.count - 1].faceID = Convert.ToInt32 (faceid.value);
		em.EventQueue [em.count - 1].background = dialogArr [em.count - 1].background = background.value;
		em.EventQueue [em.count - 1].music = dialogArr [em.count - 1].music =  (musicLab.text == "music" || musicLab.text == "null")?string.Empty:musicLab.text;
		em.EventQueue [em.count - 1].sound = dialogArr [em.count - 1].sound = (sound.value == false) ? string.Empty : "Block";
		em.EventQueue [em.count - 1].cg = dialogArr [em.count - 1].cg = cg.value;
		em.EventQueue [em.count - 1].command = dialogArr [em.count - 1].command = (commandLab.text == "command" || commandLab.text == "null")?string.Empty:commandLab.text;
		
		DialogListPanel DialogListPanel = dialogPanel.GetComponent<DialogListPanel> ();
		DialogListPanel.skillList [em.count - 1].skillName.text = getDialogListName (em.EventQueue [em.count - 1]);

		em.jump (lastIndex);
	}

	public void save ()
	{
		// Commits the visible entry first, so unapplied edits are included in the file.
		editMessage ();
		if (em == null)
			return;
		string str = getDialogStr ();
        // The false argument leaves out the byte order mark.
        Encoding utf8WithoutBom = new System.Text.UTF8Encoding(false);
        File.WriteAllText(Application.dataPath + "/Bundles/Resources/Event/" + FileName.value + ".txt" , str, utf8WithoutBom);
	}


	public void newFile ()
	{
		MusicManager.stop (0f);
		// An open preview is skipped before a new one is made in its place.
		if (em && !em.IsClose) {
			em.Skip ();
		}
		lastIndex = 0;
		GameObject MonstarClone = (GameObject)(UnityEngine.Object.Instantiate (Resources.Load ("UI/Prefab/EventMode2")));
		MonstarClone.transform.parent = Camera.transform.parent;
		MonstarClone.transform.localScale = new Vector3 (0.7f, 0.7f, 1);
		MonstarClone.transform.parent = this.Camera.transform;
		MonstarClone.transform.localPosition = new Vector3 (0, -40, 0);
		em = MonstarClone.GetComponent<EventMode2> ();
		
		dialogArr = new List<EventNode> ();
		// A new file starts with one entry whose message is "message".
		add ();
		FileName.value = "new file";
	}

	public void add ()
	{
		if (em == null)
			return;
		EventNode explain = new EventNode ();
		explain.message = "message";
		dialogArr.Add (explain);
		string str = getDialogStr ();
		// The preview is rebuilt from the serialized text, not from dialogArr itself.
		em.updateList (str);
		
		updateDialogList ();
	}

	public void remove ()
	{
		if (em == null)
			return;
		dialogArr.Remove (dialogArr [em.count - 1]);
		string str = getDialogStr ();
		em.updateList (str);
		
		updateDialogList ();
		em.jump (lastIndex-1);
	}

	public void up ()
	{
		if (em == null)
			return;
		// Swaps the selected entry with the one above and moves lastIndex with it, e.g. lastIndex
		// 2 swaps entries 2 and 1 and becomes 1.
		if (lastIndex > 0) {
			MiscUtilities.Swap (dialogArr , lastIndex  , lastIndex - 1 );
			string str = getDialogStr ();
			em.updateList (str);
			if (lastIndex > 0)
				lastIndex--;
			updateDialogList ();
			em.jump (lastIndex-1);
		}
	}

	public void down ()
	{
		if (em == null)
			return;
		// Mirror of up: the selected entry swaps with the next one and lastIndex grows by one,
		// only while it is not the last entry.
		if (lastIndex < dialogArr.Count-1) {
			MiscUtilities.Swap (dialogArr , lastIndex + 1 , lastIndex );
			string str = getDialogStr ();
			em.updateList (str);
			if (lastIndex < dialogArr.Count-1)
				lastIndex++;
			updateDialogList ();
			em.jump (lastIndex-1);
		}
	}

	
	/// <summary>
	/// Builds the JSON by hand: empty or null fields and a faceID of -1 are left out. Quotes and
	/// backslashes in values are escaped.
	/// </summary>
	private static string escapeJson (string s)
	{
		// Backslashes are escaped before quotes; in the other order the backslash added for a
		// quote would be doubled. Example: a"b\ becomes a\"b\\.
		return s.Replace ("\\", "\\\\").Replace ("\"", "\\\"");
	}

	/// <summary>
	/// Each field line ends in ",\n", so cutting the last two characters drops the final comma. For
	/// an entry with only message "hi" this gives {, "message":"hi" and }, one per line. The last
	/// "},\n" is trimmed the same way before "]" closes the array.
	/// </summary>
	public string getDialogStr ()
	{
		string retString = "[\n";
		foreach (EventNode dialog in dialogArr) {
			retString += "{\n";
			if (dialog.name != null && dialog.name != string.Empty) {
				retString +="\"name\":\"" + escapeJson (dialog.name) + "\",\n";
			}
			if (dialog.message != null && dialog.message != string.Empty) {
				retString +="\"message\":\"" + escapeJson (dialog.message) + "\",\n";
			}
			if (dialog.faceID != -1) {
				retString +="\"faceID\":" + (dialog.faceID).ToString () + ",\n";
			}
			if (dialog.command != null && dialog.command != string.Empty) {
				retString +="\"command\":\"" + escapeJson (dialog.command) + "\",\n";
			}
			if (dialog.param != null && dialog.param != string.Empty) {
				retString +="\"param\":\"" + escapeJson (dialog.param) + "\",\n";
			}
			if (dialog.music != null && dialog.music != string.Empty) {
				retString +="\"music\":\"" + escapeJson (dialog.music) + "\",\n";
			}
			if (dialog.sound != null && dialog.sound != string.Empty) {
				retString +="\"sound\":\"" + escapeJson (dialog.sound) + "\",\n";
			}
			if (dialog.background != null && dialog.background != string.Empty) {
				retString +="\"background\":\"" + escapeJson (dialog.background) + "\",\n";
			}
			if (dialog.preloadCG != null && dialog.preloadCG != string.Empty) {
				retString +="\"preloadCG\":\"" + escapeJson (dialog.preloadCG) + "\",\n";
			}
			if (dialog.cg != null && dialog.cg != string.Empty) {
				retString +="\"cg\":\"" + escapeJson (dialog.cg) + "\",\n";
			}
			retString = retString.Substring (0, retString.Length - 2);
			retString += "\n";
			retString += "},\n";
		}
		retString = retString.Substring (0, retString.Length - 2);
		retString += "\n]";
		return retString;
	}

	public void openFiel (string eventID)
	{
		MusicManager.stop (0f);
		if (em && !em.IsClose) {
			em.Skip ();
		}
		lastIndex = 0;
		FileName.value = eventID;
		GameObject MonstarClone = (GameObject)(UnityEngine.Object.Instantiate (Resources.Load ("UI/Prefab/EventMode2")));
		MonstarClone.transform.parent = Camera.transform.parent;
		MonstarClone.transform.localScale = new Vector3 (0.7f, 0.7f, 1);
		MonstarClone.transform.parent = this.Camera.transform;
		MonstarClone.transform.localPosition = new Vector3 (0, -40, 0);
		em = MonstarClone.GetComponent<EventMode2> ();
		// If Load gives null, dialogArr and the card list still hold the previous file's entries.
		string content = em.Load (eventID);
		if (content == null) {
			return;
		}
		dialogArr = JsonMapper.ToObject<List<EventNode>> (content);

		updateDialogList ();
	}
	
	/// <summary>
	/// Card label: the speaker name, else the command, else "NEW".
	/// </summary>
	string getDialogListName(EventNode obj)
	{
		if (obj.name != null && obj.name != string.Empty) {
			return obj.name;
		} else if (obj.command != null && obj.command != string.Empty) {
			return obj.command;
		}
		return "NEW";
	}

	void updateDialogList ()
	{
		DialogListPanel DialogListPanel = dialogPanel.GetComponent<DialogListPanel> ();
		DialogListPanel.clearList ();
		int index = 0;
		foreach (EventNode tempobj in dialogArr) {
			DialogListPanel.createSkillChild (index, getDialogListName (tempobj));
			index++;
		}
		DialogListPanel.scrollView.ResetPosition ();
		DialogListPanel.updateSkillList ();
		
		// The speaker popup is rebuilt from the names now in dialogArr, so names that came only
		// from the add box are dropped.
		nameList.Clear ();
		_addNewName ("null");
		foreach (EventNode temp in dialogArr) {
			if (temp.name != null && temp.name != string.Empty)
				_addNewName (temp.name);
		}
	}






	public void onSearchChange ()
	{
		// Runs only once the search box has two or more characters, and lists Event files whose
		// names begin with that text.
		if (InputSearch.value.Length < 2)
			return;
		fileList = new List<string> ();
		FileList sliderList = skillPanel.GetComponent<FileList> ();
		sliderList.clearList ();
		foreach (string path in Directory.GetFiles(Application.dataPath + "/Bundles/Resources/Event", "*.txt" )) {
			// Splits on either separator, like the music list.
			string[] pathArr = path.Split ('\\', '/');
			string file = pathArr [pathArr.Length - 1];
			file = file.Replace (".txt", string.Empty);
			fileList.Add (file);
		}
		List<string> _sub = new List<string> ();
		_sub = fileList.FindAll (delegate(string s) {
			return s.IndexOf (InputSearch.value) == 0;
		});
		foreach (string _temp in _sub) {
			sliderList.createSkillChild (_temp);
		}
		sliderList.scrollView.ResetPosition ();
		sliderList.updateSkillList ();
	}
}
