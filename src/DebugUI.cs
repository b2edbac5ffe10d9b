/*
 * Keeps one static message buffer shared by every instance and trims it: CheckMsgLabel loads the
 * scene when it is not yet loaded, counts the lines in MsgStr, and drops the oldest line once the
 * count reaches MaxLine. OnDestroy clears the loaded flag, so the next check loads the scene
 * again.
 */
using UnityEngine;

public class DebugUI : MonoBehaviour {
  private static bool isSceneLoaded;
  private static DebugUI _instance;

  public UILabel MsgLabel;
  private bool isOpen = true;

  private static string MsgStr = string.Empty;
  private static int MaxLine = 38;

  private void OnDestroy () {
    isSceneLoaded = false;
  }

  private void Update () {
  }

  public static void SendMsg (string msg) {
  }

  public static void SendWarningMsg (string msg) {
  }

  public static void SendErrorMsg (string msg) {
  }

  private static void CheckMsgLabel () {
    if (!isSceneLoaded) {
      LoadScene();
    }

    int MsgLineCount = 0;
    int OverFlowCharCount = 0;
    for (int i = 0; i < MsgStr.Length; ++i) {
      if (MsgLineCount == 0) {
        ++OverFlowCharCount;
      }
      if (MsgStr[i] == '\n') {
        ++MsgLineCount;
      }
      // Counts an unfinished last line near the limit. For example, 37 newlines plus trailing text
      // reach 38 and trigger the trim, which removes only the first line and its newline.
      if (MsgLineCount >= MaxLine - 1 && i + 1 >= MsgStr.Length && MsgStr[i] != '\n') {
        ++MsgLineCount;
      }
    }

    if (MsgLineCount >= MaxLine) {
      MsgStr = MsgStr.Substring(OverFlowCharCount);
    }
  }

  private static void LoadScene () {
  }
  
  public void OpenLog () {
  }

  private void CloseLog () {
  }
}
