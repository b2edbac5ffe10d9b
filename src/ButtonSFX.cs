/*
 * Plays named system sound effects through SystemSFX. The first instance to wake becomes the
 * static ins used by other UI code, and later instances do not replace it.
 */
using UnityEngine;

public class ButtonSFX : MonoBehaviour
{
	public static ButtonSFX ins;

	// Use this for initialization
	void Awake()
	{
		if (ins == null)
			ins = this;

	}

	public void Open()
	{
		SystemSFX.GetInstance().Play("SFX/System/add");
	}

	public void Close()
	{
		SystemSFX.GetInstance().Play("SFX/System/click");
	}

	public void Click()
	{
		SystemSFX.GetInstance().Play("SFX/System/add");
	}

	public void Ok()
	{
		SystemSFX.GetInstance().Play("SFX/System/ok");
	}

	public void Cancel()
	{
		SystemSFX.GetInstance().Play("SFX/System/cancel");
	}

	public void Switch()
	{
		SystemSFX.GetInstance().Play("SFX/System/click");
	}
}
