/*
 * When enabled in play mode, fills the UILabel on this object with the caption for key. In edit
 * mode it only links the label.
 */
using UnityEngine;

[RequireComponent(typeof(UILabel))]
[ExecuteInEditMode]
public class Localizer : MonoBehaviour {
	
	[System.Serializable]
	public class LabelContent {
		public string key;
		public UILabel target;
	}

	public LabelContent content = new LabelContent();

    void OnEnable() {
		content.target = GetComponent<UILabel>();
		if ( content.target != null ) {
			if ( Application.isPlaying ) {
		        content.target.text = Caption.Get(content.key);
			}
		}
	}
}
