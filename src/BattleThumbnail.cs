/*
 * Keeps a static registry of battle unit thumbnails laid out in an NGUI grid inside a scroll view.
 * Create requires the static parent to be set first; it loads the prefab once, hooks the scroll
 * view's drag callbacks to the input handler, fills the icon through Setup and registers it
 * through Add. The static setters find a thumbnail by its owning Unit and toggle its glow, gray
 * mask or visibility. OnClicked runs a chain of guards, then resets the stage input state and
 * selects the unit unless its glow was already on.
 */
using UnityEngine;
using System.Collections.Generic;

public class BattleThumbnail : MonoBehaviour {
  /// <summary>
  /// Cached by the first Setup call and shared by all thumbnails; OnClicked dereferences it, so
  /// clicks must come after some Setup.
  /// </summary>
  private static SceneController sc;
  private static StageInputHandler sih;
  /// <summary>
  /// Created lazily by Clear or Add; lookups and bulk setters do nothing while it is null. Entries
  /// can be destroyed objects, so every loop checks for null.
  /// </summary>
  private static List<BattleThumbnail> instances;
  /// <summary>
  /// Applied to a thumbnail's localScale only when it is added; changing it later leaves existing
  /// thumbnails as they are.
  /// </summary>
  public static float scale = 1.0f;
  private int unitID;
  private Unit owner;
  public MyUnitSprite thumbImg;
  public UILabel nameLabel;
  public UISprite glow;
  public UISprite friendIcon; // Uses "icon_leader" or "icon_friend".
  public UISprite activeMask;
  private static GameObject prefab;
  public static Transform parent;

  /// <summary>
  /// Get the prefab of the thumbnail.
  /// </summary>
  public static GameObject GetPrefab() {
    // The as-cast yields null if the resource is missing, and the load is then retried on the next
    // call.
    if (prefab == null) {
      prefab = Resources.Load("UI/Prefab/NewUI/UnitBattleThumb") as GameObject;
    }

    return prefab;
  }

  private static UIScrollView scrollView;

  /// <summary>
  /// capOrFriend 0 shows no badge, 2 shows the friend badge and uses the ally avatar for a main
  /// unit, and any other value shows the leader badge.
  /// </summary>
  public static void Create(Unit u, int capOrFriend = 0) {
    /* Check necessary variables. */
    if (parent == null) {
      Debug.LogError("Setup parent for BattleThumbnail");
      return;
    }

    if (sih == null) {
      sih = StageInputHandler.GetInstance();
    }

    // Runs once because scrollView is static. Both drag finished and stopped moving clear
    // scrollHandling, so the flag drops however the scroll ends.
    if (scrollView == null) {
      scrollView = parent.transform.parent.GetComponent<UIScrollView>();
      scrollView.onDragStarted = delegate() {
        StageInputHandler.GetInstance().scrollHandling = true;
      };

      scrollView.onDragFinished = delegate() {
        StageInputHandler.GetInstance().scrollHandling = false;
      };

      scrollView.onStoppedMoving = delegate() {
        StageInputHandler.GetInstance().scrollHandling = false;
      };
    }

    /* Spawn a new icon. */
    GameObject go = NGUITools.AddChild(parent.gameObject, GetPrefab());
    BattleThumbnail bt = go.GetComponent<BattleThumbnail>();

    // Setup drag scroll.
    UIScrollView parentScrollView =
        parent.transform.parent.GetComponent<UIScrollView>();
    // Points the icon's drag forwarder at the bar's scroll view, so dragging across a thumbnail
    // still scrolls the bar.
    UIDragScrollView dragScrollView = bt.GetComponent<UIDragScrollView>();
    dragScrollView.scrollView = parentScrollView;

    /* Setup the thumbnail (which involves lots of asset loading). */
    bt.Setup(u, capOrFriend);

    /* Add the new icon to the bar. */
    Add(bt);
  }

  /* Remove all thumbnails from the parent grid. */
  public static void Clear() {
    if (instances == null) {
      instances = new List<BattleThumbnail>();
    }

    // Destroy takes effect later in the frame; the null check skips thumbnails that are already
    // gone.
    instances.ForEach(delegate(BattleThumbnail bt) {
      if (bt != null) {
        Destroy(bt.gameObject);
      }
    });

    instances.Clear();
  }

  private static void Add(BattleThumbnail bt) {
    if (instances == null) {
      instances = new List<BattleThumbnail>();
    }

    if (bt == null) {
      return;
    }

    // For example, scale 0.8 gives localScale (0.8, 0.8, 0.8); the grid is then repositioned to
    // lay out the new child.
    MiscUtilities.ResetLocalTransformation(bt.transform);
    bt.transform.localScale = Vector3.one * scale;
    instances.Add(bt);

    UIGrid grid = parent.GetComponent<UIGrid>();
    grid.Reposition();
  }

  /// <summary>
  /// Turning the mask on also turns the glow off, so a unit that has acted is not shown as
  /// selected.
  /// </summary>
  public static void SetActive(Unit u, bool actv = true) {
    BattleThumbnail bt = GetThumbnail(u);
    if (bt == null) {
      return;
    }

    bt.SwitchActiveMask(actv);

    if (actv) {
      bt.SwitchGlow(false);
    }
  }

  public static void SetGlow(Unit u, bool glow = true) {
    BattleThumbnail bt = GetThumbnail(u);
    if (bt == null) {
      return;
    }

    bt.SwitchGlow(glow);
  }

  public static void SetAllGlow(bool glow) {
    if (instances == null) {
      return;
    }

    instances.ForEach(delegate(BattleThumbnail bt) {
      if (bt != null) {
        bt.SwitchGlow(glow);
      }
    });
  }

  public static BattleThumbnail GetThumbnail(Unit u) {
    if (instances == null) {
      return null;
    }

    // Matches the owner by reference and returns the first hit, or null when u has no thumbnail.
    BattleThumbnail bt = instances.Find(delegate(BattleThumbnail x) {
      return (x != null) && (x.owner == u);
    });

    return bt;
  }

  public static void SetAllActive(bool actived) {
    if (instances == null) {
      return;
    }

    instances.ForEach(
        delegate(BattleThumbnail bt) {
          if (bt != null) {
            bt.SwitchActiveMask(actived);
          }
        });
  }

  /// <summary>
  /// Disactivate a thumbnail.
  /// </summary>
  public static void Disable(Unit u) {
    BattleThumbnail bt = GetThumbnail(u);
    if (bt == null) {
      return;
    }

    // The hidden thumbnail stays in instances, so Enable can still find it and show it again.
    bt.gameObject.SetActive(false);
    UIGrid grid = parent.GetComponent<UIGrid>();
    grid.Reposition();
  }

  /// <summary>
  /// Reactivate a thumbnail.
  /// </summary>
  public static void Enable(Unit u) {
    BattleThumbnail bt = GetThumbnail(u);
    if (bt == null) {
      return;
    }

    bt.gameObject.SetActive(true);
    UIGrid grid = parent.GetComponent<UIGrid>();
    grid.Reposition();
  }

  /// <summary>
  /// Setup a thumbnail's attributes and asset.
  /// NOTE: It will wipe out existing attributes.
  /// </summary>
  public void Setup(Unit u, int capOrFriend = 0) {
    // The singletons are cached before the null check, so OnClicked has them even if u is null.
    if (sc == null) {
      sc = SceneController.GetInstance();
    }

    if (sih == null) {
      sih = StageInputHandler.GetInstance();
    }

    if (u == null) {
      return;
    }

    // Owner is stored before the reference check, so a misconfigured prefab is still found by
    // GetThumbnail.
    this.owner = u;
    this.unitID = u.UnitID;
    if (this.thumbImg == null ||
        this.nameLabel == null ||
        this.glow == null ||
        this.friendIcon == null ||
        this.activeMask == null) {
      Debug.LogError("Bad setting: " + gameObject.name);
      return;
    }

    // A main unit's image comes from aoOverride first, or else the ally avatar cache when
    // capOrFriend is 2, or else the player's own avatar. The label is left unset on the override
    // path. Other units use their ID, so unit 105 reads caption "unit_105".
    if (UnitDataObject.IsMyMainUnit(unitID)) {
      if (u.aoOverride == null) {
        if (capOrFriend == 2) {
          AvatarObject ao = ClientData.instance.allyAvatarCache;
          this.thumbImg.Setup(ao);
          this.nameLabel.text = ao.name;
        }
        else {
          AvatarObject ao = capOrFriend == 2 ?
              null : ClientData.instance.AvatarData;
          this.thumbImg.Setup(ao);
          this.nameLabel.text = ao.name;
        }
      }
      else {
        this.thumbImg.Setup(u.aoOverride);
      }
    }
    else {
      this.thumbImg.Setup(unitID, false);
      this.nameLabel.text = Caption.Get("unit_" + unitID);
    }

    // overrite unit name by specific sttring
    if (!string.IsNullOrEmpty(u.nameOverride)) {
      // A non-empty nameOverride replaces whichever name was chosen above.
      this.nameLabel.text = u.nameOverride;
    }

    this.friendIcon.spriteName = capOrFriend == 2 ? "icon_friend" : "icon_leader";
    this.friendIcon.gameObject.SetActive(capOrFriend != 0);

    // A freshly set up thumbnail starts unmasked, so its name label is white.
    this.activeMask.gameObject.SetActive(false);

    if (this.activeMask.gameObject.activeSelf) {
      // gray color inactive
      this.nameLabel.color = new Color(86.0f / 255.0f,
                                       86.0f / 255.0f,
                                       86.0f / 255.0f);
    }
    else {
      this.nameLabel.color = Color.white;
    }
  }

  /// <summary>
  /// Turn on/off glow effect.
  /// </summary>
  public void SwitchGlow(bool toGlow) {
    this.glow.gameObject.SetActive(toGlow);
  }

  /// <summary>
  /// Keeps the name color paired with the mask: masked gives gray (86/255 ≈ 0.34 per channel), and
  /// unmasked gives white.
  /// </summary>
  public void SwitchActiveMask(bool masked) {
    this.activeMask.gameObject.SetActive(masked);
    this.nameLabel.color = !masked ? Color.white :
      new Color(86.0f / 255.0f,
                86.0f / 255.0f,
                86.0f / 255.0f);
  }

  private void Update() {
  }

  /// <summary>
  /// Ignored unless the owner exists and has not acted, no enemy is acting, it is the player's
  /// turn, auto play is off, input is not disabled and the click is not blocked.
  /// </summary>
  public void OnClicked() {
    if (this.owner == null ||
        this.owner.IsActived ||
        EnemyAI.unitIsActing) {
      return;
    }

    if (sc.gameState.CurrentTurn != GameTurn.PLAYER_TURN) {
      return;
    }

    if (sc.autoPlay || sc.IsInAutoPlay) {
      return;
    }

    if (sih.GetCurrentState() ==
        StageInputHandler.StageInputStates.DisabledState) {
      return;
    }

    if (sih.BlockButtonClick()) {
      return;
    }

    if (this.glow == null || this.glow.gameObject == null) {
      return;
    }

    // The glow marks the current selection. If it was already on, the click only resets input to
    // InitialState; otherwise the owner is selected afterwards.
    bool alreadySelect = this.glow.gameObject.activeSelf;

    sc.panelInfo.actionList.Cancel();

    sih.ExButtonClickFlag();
    sih.ChangeState<InitialState>();

    if (!alreadySelect) {
      sih.SelectUnitBypass(this.owner);
    }
  }
}
