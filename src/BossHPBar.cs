using UnityEngine;

/// <summary>
/// Only holds widget references; other code fills these in.
/// </summary>
public class BossHPBar : MonoBehaviour {

  public UILabel accuDmg;
  public UIProgressBar ProgessBar;
  public UILabel HP;
  
  // Use this for initialization
  void Start () {}
  
  // Update is called once per frame
  void Update () {}
}
