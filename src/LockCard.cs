using UnityEngine;

/// <summary>
/// The lock mark on a unit or weapon card. SetShow shows or hides the mark as a whole; SetLock
/// sets the locked state it shows.
/// </summary>
public class LockCard : MonoBehaviour
{
	public GameObject lockIcon;
	public bool isLock;

	public void SetLock(bool locked)
	{
		isLock = locked;
		if (lockIcon != null)
		{
			lockIcon.SetActive(locked);
		}
	}

	public void SetShow(bool show)
	{
		gameObject.SetActive(show);
	}
}
