/*
 * One entry in the ally list, showing a friend's leader and a cooldown timer; clicks reach the
 * owning panel only after the cooldown has run out.
 */
using UnityEngine;
using System.Collections;

public class AllyCard : MonoBehaviour {

    public int indexInList;
    public UILabel ClassLabel, NameLabel, LevelLabel, TimeLabel, HPLabel;
    public MyUnitSprite Face;

    public AllySelectPanel parent;

    public int sec;

    // Use this for initialization
    void Start() {
        TimeLabel.text = string.Empty;
    }

    // Update is called once per frame
    void Update() {

    }

    /// <summary>
    /// Stops any running countdown by name before starting a new one, so only one countdown runs at
    /// a time.
    /// </summary>
    public void StartUpdateCD() {
        StopCoroutine("DoTime");
        StartCoroutine("DoTime");
    }

    IEnumerator DoTime() {
        while (sec > 0) {
            // Shows sec as hh:mm:ss and updates it once a second; for example, 3725 gives
            // 01:02:05.
            var min =((int)(sec/60)%60).ToString();
            var hour = ((int)(sec / 3600) % 24).ToString();
            var secs = ((int)sec % 60).ToString();
            if (min.Length < 2)
                min = "0" + min;
            if (hour.Length < 2)
                hour = "0" + hour;
            if (secs.Length < 2)
                secs = "0" + secs;

            TimeLabel.text = hour + ":" + min + ":" + secs;

            yield return new WaitForSeconds(1);
            sec -= 1;
        }
        TimeLabel.text = string.Empty;
    }

    public void onClick() {
        if (sec <= 0) {
            parent.SetAlly(indexInList);
        }
    }
}
