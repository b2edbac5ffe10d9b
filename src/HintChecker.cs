/*
 * Shows the target object while the client flag named by Key is 0, rechecking every five seconds.
 */
using UnityEngine;


public class HintChecker : MonoBehaviour
{
	public string Key;
	public GameObject target;
	
	
	private float d;
	private float delay = 5f;
	
	
	private void Start()
	{
		Check();
	}
	
	
	private void OnEnable()
	{
		if(target == null) {
			target = gameObject;
		}
		// Starting above delay makes the first Update after enabling recheck at once.
		d = 10f;
	}
	
	
	private void Update()
	{
		d += Time.deltaTime;
		
		if(delay < d) {
			d = 0;
			Check();
		}
	}
	
	
	private void Check()
	{
		bool flag = ClientFlag.Get(Key) == 0;
		
		target.SetActive(flag);
	}
}
