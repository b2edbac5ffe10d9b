/*
 * A friend list card that is either a pending invitation with accept and reject buttons, or an
 * existing friend with channel and delete buttons, as set by IsInvitation. Its actions send REST
 * calls through ServerUtil, show the lobby's loading panel while waiting, and report failures in
 * the lobby message box. The coroutines run on the parent SNSPanel, so they keep going after this
 * card is deactivated.
 */
using System.Collections;
using System.Collections.Generic;
using Holoville.HOTween;
using UnityEngine;

public class FriendObject : SNSCardObject
{
	public UILabel Name;
	public int Lv;
	public UILabel Rank;
	public UILabel Date;

	public MyUnitSprite Face;
	public string UID;
	public string AvatarName;

	public UIButton ChannelButton;
	public UIButton RejectButton;
	public UIButton AcceptButton;
	public UIButton DeleteButton;
	public UILabel LeftLabel;
	public UILabel RightLabel;

	public SNSPanel parent;
	public bool IsInvitation = true;

	public FriendObject()
	{
	}

	void Start()
	{
	}

	/// <summary>
	/// The button set is chosen on each enable, so a change to IsInvitation takes effect the next
	/// time the card is shown.
	/// </summary>
	void OnEnable()
	{
		if (this.IsInvitation)
		{
			this.AcceptButton.gameObject.SetActive(true);
			this.RejectButton.gameObject.SetActive(true);
			this.ChannelButton.gameObject.SetActive(false);
			this.DeleteButton.gameObject.SetActive(false);
		}
		else
		{
			this.AcceptButton.gameObject.SetActive(false);
			this.RejectButton.gameObject.SetActive(false);
			this.ChannelButton.gameObject.SetActive(true);
			this.DeleteButton.gameObject.SetActive(true);
		}
	}

	void Update()
	{
	}

	public void Accept()
	{
		SystemSFX.GetInstance().Play("SFX/System/ok");

		parent.StartCoroutine(ans(true));
	}

	public void Reject()
	{
		SystemSFX.GetInstance().Play("SFX/System/ok");

		parent.StartCoroutine(ans(false));
	}

	/// <summary>
	/// Sends the reply for UID; the REST enumerator is stepped by hand, and each value it yields is
	/// passed on to the coroutine runner.
	/// </summary>
	private IEnumerator ans(bool isAccept)
	{
		LobbyMode.instance.LoadingPanel.Show();

		Dictionary<string, object> param = new Dictionary<string, object>();
		
		if (isAccept)
		{
			param.Add("reply", "accept");
		}
		else
		{
			param.Add("reply", "reject");
		}
		
		param.Add("target", UID);
		
		ServerResponseObject SRO = new ServerResponseObject();
		IEnumerator e = ServerUtil.RESTCall("ReplyNewFriend", param, SRO);
		
		if (isAccept)
		{
			
			while (e.MoveNext())
			{
				yield return e.Current;
			}
			
			if (SRO.IsFailed)
			{
				// "-3" and "-4" show the list-full captions for this player and for the target;
				// any other failure shows the unknown-target caption.
				if (SRO.Result == "-3")
				{
					LobbyMode.instance.MessageBox.Show(Caption.Get("Error"), Caption.Get("FailFriendMyListFull"), null, false);
				}
				else if (SRO.Result == "-4")
				{
					LobbyMode.instance.MessageBox.Show(Caption.Get("Error"), Caption.Get("FailFriendTargetListFull"), null, false);
				}
				else
				{
					LobbyMode.instance.MessageBox.Show(Caption.Get("Error"), Caption.Get("FailFriendUnknownTarget"), null, false);
				}
				
				LobbyMode.instance.LoadingPanel.Close();
			}
			else
			{
				string i = SRO.Result;
				Debug.Log(i);
				LobbyMode.instance.LoadingPanel.Close();
				
				// On success, the card turns into a friend card in place, and UID is added to the
				// local friend list.
				Name.text = "Lv." + Lv.ToString() + " " + AvatarName;
				LeftLabel.text = string.Empty;
				RightLabel.text = string.Empty;
				
				AcceptButton.gameObject.SetActive(false);
				RejectButton.gameObject.SetActive(false);
				ChannelButton.gameObject.SetActive(true);
				DeleteButton.gameObject.SetActive(true);

				ClientData.instance.UserData.friends.Add(UID);
			}
		}
		else
		{
			// A rejection removes and hides the card before the server answers, then destroys it
			// whether or not the call fails.
			LobbyMode.instance.LoadingPanel.Close();
			
			this.parent.Cards.Remove(this);
			base.gameObject.SetActive(false);
			
			while (e.MoveNext())
			{
				yield return e.Current;
			}
			
			if (SRO.IsFailed)
			{
				LobbyMode.instance.MessageBox.Show("Error", "?", null, false);
				LobbyMode.instance.LoadingPanel.Close();
			}
			
			GameObject.Destroy(base.gameObject);
		}
	}

	public void DeleteFriend()
	{
		SystemSFX.GetInstance().Play("SFX/System/ok");
		
		// Asks for confirmation, with the card's name text in the message; the callback starts the
		// deletion.
		LobbyMode.instance.MessageBox.Show(LanguageLoader.GetInstance().GetCaption("DelFriendshipCaption"), string.Format(LanguageLoader.GetInstance().GetCaption("DelFriendship"), Name.text), new MessageBox.Callback(DoubleCheckToDeleteFriend));
	}

	public void DoubleCheckToDeleteFriend(GameObject go)
	{
		parent.StartCoroutine(deleteFriend());
	}

	private IEnumerator deleteFriend()
	{
		SystemSFX.GetInstance().Play("SFX/System/ok");
		// The card is hidden before the request; RemoveCard is called only when the call succeeds.
		parent.HideCard(this);
		LobbyMode.instance.LoadingPanel.Show();
		
		Dictionary<string, object> param = new Dictionary<string, object>();
		param.Add("target", UID);
		
		ServerResponseObject SRO = new ServerResponseObject();
		IEnumerator e = ServerUtil.RESTCall("DeleteFriend", param, SRO);
		
		while (e.MoveNext())
		{
			yield return e.Current;
		}
		
		if (SRO.IsFailed)
		{
			LobbyMode.instance.MessageBox.Show("Error", "?", null, false);
			LobbyMode.instance.LoadingPanel.Close();
		}
		else
		{
			string result = SRO.Result;
			Debug.Log(result);
			LobbyMode.instance.LoadingPanel.Close();
			parent.RemoveCard(this);
		}
	}

	public void OpenChannel()
	{
		SystemSFX.GetInstance().Play("SFX/System/ok");

		// Asks the parent panel to change room, passing -1 with this friend's name and UID.
		this.parent.ChangeRoom(-1, AvatarName, UID);
	}
}
