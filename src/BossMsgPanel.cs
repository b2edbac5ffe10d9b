/*
 * Frame-page form of the boss message. OnOpen takes the caption and message from the URL
 * parameters, enabling it plays a smash sound and fades the music, and Close shuts the page by its
 * URL and restarts the looping lobby music.
 */
using UnityEngine;

public class BossMsgPanel : UIFramePage {

  public UIPanel Panel;
  public UILabel Caption;
  public UILabel Message;
  public UITexture BossTexture;
  
  // Use this for initialization
  void Start () {
  }
  
  // Update is called once per frame
  void Update () {
  }

  public override void OnOpen(string[] param) {
    string caption = string.Empty;
    string msg = string.Empty;
    // Indexes 2 and 3 are optional; for example, three parameters give a caption and an empty
    // message.
    if (param.Length > 2) {
      caption = param[2];
    }
    if (param.Length > 3) {
      msg = param[3];
    }

    Open(caption, msg);
    base.OnOpen(param);
  }

  public void Close()
  {
    UIFrameManager.CloseURL(URL);
    MusicManager.play("BGM/SystemLobby/base");
    MusicManager.setLoop(true);
  }

  public void Open(string caption, string msg)
  {
    Caption.text = caption;
    Message.text = msg;
  }

  void OnEnable()
  {
    SystemSFX.GetInstance().Play("SFX/fx_smash");
    MusicManager.stop(2.0f);  // BGM off.
  }
}
