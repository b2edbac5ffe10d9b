using UnityEngine;

/// <summary>
/// Count-down board: who is thinking (a co-op player holding the turn) and the seconds left, or
/// in gveMode the time left on the stage itself. Counts in real time and hides on Close.
/// </summary>
public class UIThinkingTime : MonoBehaviour
{
    public UILabel nameLabel;
    public UILabel timeLabel;
    public bool gveMode = false;

    private float endTime;
    private bool running;
    private string holderUID = string.Empty;

    public void Show(string playerName, float seconds, string uid)
    {
        holderUID = uid;
        endTime = Time.realtimeSinceStartup + seconds;
        running = true;

        if (nameLabel != null)
            nameLabel.text = playerName;

        gameObject.SetActive(true);
        UpdateLabel();
    }

    public void Close()
    {
        running = false;
        gveMode = false;
        gameObject.SetActive(false);
    }

    void Update()
    {
        if (running)
            UpdateLabel();
    }

    private void UpdateLabel()
    {
        int left = Mathf.Max(0, Mathf.CeilToInt(endTime - Time.realtimeSinceStartup));
        if (timeLabel == null)
            return;

        // The stage timer reads minutes and seconds; a turn's thinking time reads seconds.
        if (gveMode)
            timeLabel.text = (left / 60).ToString("00") + ":" + (left % 60).ToString("00");
        else
            timeLabel.text = left.ToString();
    }
}
