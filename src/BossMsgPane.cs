/*
 * Shows a caption and message. Enabling it plays a smash sound and fades the music out over two
 * seconds. Close hides the panel and restarts the looping lobby music.
 */
using UnityEngine;

public class BossMsgPane : MonoBehaviour {

  public UIPanel Panel;
  public UILabel Caption;
  public UILabel Message;
  
  // Use this for initialization
  void Start () {
  }
  
  // Update is called once per frame
  void Update () {
  }

  public void Close()
  {
    Panel.gameObject.SetActive(false);
    MusicManager.play("BGM/SystemLobby/base");
    MusicManager.setLoop(true);
  }

  public void Open(string caption, string msg)
  {
    Panel.gameObject.SetActive(true);
    Caption.text = caption;
    Message.text = msg;
  }

  void OnEnable()
  {
    SystemSFX.GetInstance().Play("SFX/fx_smash");
    MusicManager.stop(2.0f);  // BGM off.
  }
}
