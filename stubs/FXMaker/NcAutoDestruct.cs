// Stand-in for FXMaker's effect scripts (NcEffect): destroys an effect when it ends; here it only keeps whether it waits for the effect's callback.
using UnityEngine;

public class NcAutoDestruct : MonoBehaviour
{
	bool m_waitFXCallback;

	/// <summary>While waiting, the effect is kept until its callback has been handled.</summary>
	public void SetWaitFXCallback(bool wait)
	{
		m_waitFXCallback = wait;
	}
}
