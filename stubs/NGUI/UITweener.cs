// Stand-in for the NGUI library: UITweener, the base of NGUI's tweens (playing is being enabled; nothing animates).
using UnityEngine;

public abstract class UITweener : MonoBehaviour
{
	/// <summary>Starts the tween forward: it runs while enabled.</summary>
	public void Play ()
	{
		enabled = true;
	}
}
