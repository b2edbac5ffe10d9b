/*
 * Shows morale for index 0 as a fill bar and a number, and shakes the panel whenever that value
 * changes. Start saves the rest position and label scale that shake returns to; Update restarts a
 * one-second shake, with a sound, whenever the fill differs from the last frame's.
 */
using UnityEngine;

public class MoralePanel : UnityEngine.MonoBehaviour {
	public UISprite	Fill;
	public UILabel	Label;

	private float x = 0;
	private float y = 0;
	private float fontSize = 0;
	private float lastFill = 0;
	private float shakeTime = 0;

	// Use this for initialization
	void Start () {
		x = transform.localPosition.x;
		y = transform.localPosition.y;
		fontSize = Label.transform.localScale.x;
	}
	
	// Update is called once per frame
	void Update () {
		// Morale is read on a 0 to 100 scale, so a morale of 45 gives a fill of 0.45.
		Fill.fillAmount = SceneController.GetInstance().GetMorale(0) / 100.0f;
		if(lastFill != Fill.fillAmount) {
			shakeTime = 1;
			SystemSFX.GetInstance().Play("SFX/System/add");
		}

		shake();
		lastFill = Fill.fillAmount;

		Label.text = SceneController.GetInstance().GetMorale(0).ToString();
	}

	void shake() {
		Vector3 position = transform.localPosition;

		if(shakeTime > 0) {
			position = transform.localPosition;
			// The offset shrinks as shakeTime counts down: with 0.5 s left, each axis moves up to
			// 15 units from the rest position.
			position.x = x + shakeTime * 30 * UnityEngine.Random.Range(-1.0f, 1.0f);
			position.y = y + shakeTime * 30 * UnityEngine.Random.Range(-1.0f, 1.0f);
			Label.transform.localScale = new Vector3 (fontSize + shakeTime*2, fontSize + shakeTime*2, fontSize + shakeTime);
			transform.localPosition = position;

			shakeTime -= Time.deltaTime;
		} else if (shakeTime < 0) {
			position = transform.localPosition;
			position.x = x;
			position.y = y;
			Label.transform.localScale = new Vector3 (fontSize, fontSize, fontSize);
			transform.localPosition = position;

			shakeTime = 0;
		}
	}
}
