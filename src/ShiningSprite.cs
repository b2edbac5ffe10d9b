/*
 * Pulses a UIWidget's alpha while shining and restores it to fully opaque when stopped, deciding
 * each frame from its flags and an optional SelectBorder whether to start or stop. Awake
 * deactivates the object when no widget is found, or when shiningWhenSelect is set without a
 * SelectBorder.
 */
using UnityEngine;

public class ShiningSprite : MonoBehaviour
{

    public bool shiningWhenSelect = false;
    public bool AlwaysShining = false;
    public bool ShiningStarted = false;

	private SelectBorder Selector;
	private UIWidget shiningTarget;

    public float speed = 5.0f;

    private bool ssAlreadyStop = false;
    private bool isPlaying = false;
    private bool isShining = false;

    private bool closeOnce = true;

	// Use this for initialization
	void Start ()
    {
    }
	
	// Update is called once per frame
	void Update ()
    {
        if (shiningTarget == null)
            return;

        if (isShining)
        {
            // |sin| repeats every π/speed seconds, which is about 0.63 s at the default speed of
            // 5.
            shiningTarget.alpha = Mathf.Abs(Mathf.Sin(Time.time * speed));
            isPlaying = true;
            closeOnce = true;
        }
        else
        {
            // closeOnce makes the reset to alpha 1 happen once per stop rather than on every
            // frame.
            if(closeOnce)
            {
                shiningTarget.alpha = 1.0f;
                isPlaying = false;
                closeOnce = false;
            }
        }

        if (!isPlaying) //Waiting
        {
            if (shiningWhenSelect && Selector != null && Selector.isSelect ||
                ShiningStarted && !ssAlreadyStop || AlwaysShining)
                isShining = true;
        }
        else //Playing
        {
            if (shiningWhenSelect && Selector != null && !Selector.isSelect)
                isShining = false;
            else if (ShiningStarted && Selector != null && Selector.isSelect)
            {
                isShining = false;
                ssAlreadyStop = true;
            }
        }
	}

    void Awake()
    {
        if (Selector == null)
            Selector = this.GetComponent<SelectBorder>();

		if(shiningTarget == null)
		{
			shiningTarget = this.GetComponent<UIWidget>();
		}
		
		if(shiningTarget == null || shiningWhenSelect && Selector == null)
		{
			this.gameObject.SetActive(false);
		}

    }

    public void Shining()
    {
        isShining = true;
        ssAlreadyStop = false;
    }

    public void StopShining()
    {
        isShining = false;
        ssAlreadyStop = true;
    }

    public bool isSpritePlaying()
    {
        return isPlaying;
    }
}
