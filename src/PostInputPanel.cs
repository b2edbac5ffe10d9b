using UnityEngine;

/// <summary>
/// The message input box of the legacy chat panel (SNSPanel): Send posts the typed text through
/// the panel and closes the box.
/// </summary>
public class PostInputPanel : MonoBehaviour
{
	public UIInput input;
	public SNSPanel panel;

	public void Send()
	{
		if (input == null || string.IsNullOrEmpty(input.value))
		{
			return;
		}
		panel.Post(input.value);
		input.value = string.Empty;
		gameObject.SetActive(false);
	}

	public void Cancel()
	{
		gameObject.SetActive(false);
	}
}
