using UnityEngine;

	/// <summary>
	/// Card for a raid member; it shows member data, and a click does nothing.
	/// </summary>
	public class RaidMemberObject : SNSCardObject
	{
		public UILabel Name;
		public int Lv;
		public UILabel Msg;
		public MyUnitSprite Face;
		public string UID;
		
		public RaidPanel parent;
		
		// Use this for initialization
		void Start ()
		{
			
		}
		
		// Update is called once per frame
		void Update ()
		{
			
		}
		
		private void OnClick()
		{
		}
	}
