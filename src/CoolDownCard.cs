/*
 * Shows a countdown icon whose label counts down as hours and minutes. SetCoolDown sets the flag
 * and remaining seconds, and Update reduces the seconds by each frame's deltaTime and rewrites the
 * label; when not cooling, the sprite is hidden by setting its alpha to 0.
 */
using UnityEngine;

[RequireComponent(typeof(UISprite))]
public class CoolDownCard : MonoBehaviour
{
    //input
	public bool isCool;
    private float time;
	
    //output
	public UILabel timeLabel;

    //set component
	private UISprite sprite;

    void Awake()
    {
        // Adds a UISprite with the "icon_time" sprite if none is found.
        sprite = this.GetComponent<UISprite>();

        if (sprite == null)
        {
            sprite = this.gameObject.AddComponent<UISprite>();
            sprite.spriteName = "icon_time";
        }
    }

    //setup
    void Start()
    {
    }

	void Update ()
	{
        SetView();
	}


    /// <summary>
    /// Takes the remaining time in seconds; the label updates from the next frame.
    /// </summary>
    public void SetCoolDown(bool needCool, float sec)
    {
        isCool = needCool;
        time = sec;
    }

    private void SetView()
    {
	    //输出一大串
        if (this.isCool)
        {
            this.sprite.alpha = 1;

            //倒数时钟
            this.time -= Time.deltaTime;

            // Example: 3725 seconds gives hours floor(1.03) = 1 and minutes floor(62.08 % 60) = 2,
            // so the label reads "01:02".
            float timer        = this.time;
            string strMinute   = Mathf.Floor(timer / 60.0f % 60.0f).ToString();
            string strHour     = Mathf.Floor(timer / 3600.0f % 24.0f).ToString();
            string strSecond   = Mathf.Floor(timer % 60.0f).ToString();

            // Values below 10 get a leading zero.
            if (strMinute.Length < 2)
            {
                strMinute = "0" + strMinute;
            }
            if (strHour.Length < 2)
            {
                strHour = "0" + strHour;
            }

            //格式呈現
            this.timeLabel.text = strHour + ":" + strMinute;
        }
        
        //消失魔法
        else
        {
            this.sprite.alpha = 0;
        }
    }
}
