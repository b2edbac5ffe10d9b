/*
 * Holds the filter state for a guild search form: a join-method value, a direction value and a
 * name field, each shown through a label or input. The Open methods show a selection panel, and
 * the Change methods store the picked key and turn it into caption text.
 */
using UnityEngine;

public class GuildSearchPage : MessagePage
{
    public GameObject joinSelectionObj;
    public UILabel joinLabel;

    public GameObject directionSelectionObj;
    public UILabel directionLabel;

    public UIInput nameInput;

    public string joinValue;
    public string directionValue;

    void OnEnable()
    {
        // "NoAssign" is the value meaning no filter, and it is restored on every enable so a
        // reopened page starts blank.
        joinValue = "NoAssign";
        directionValue = "NoAssign";

        joinLabel.text = Caption.Get(joinValue);
        directionLabel.text = Caption.Get(directionValue);
        nameInput.value = string.Empty;
    }

    public void OpenJoinSelection()
    {
        ButtonSFX.ins.Open();
        joinSelectionObj.SetActive(true);
    }

    public void OpenDirectionSelection()
    {
        ButtonSFX.ins.Open();
        directionSelectionObj.SetActive(true);
    }

    public void ChangeJoin(string _join)
    {
        joinValue = _join;
        // A key K is shown with the caption "JoinMethodsK", while the no-filter value uses its own
        // caption without the prefix.
        joinLabel.text = (joinValue == "NoAssign") ? Caption.Get("NoAssign") : Caption.Get("JoinMethods" + joinValue);
    }

    public void ChangeDirection(string _direction)
    {
        directionValue = _direction;
        directionLabel.text = (directionValue == "NoAssign") ? Caption.Get("NoAssign") : Caption.Get("Directions" + directionValue);
    }

    // Use this for initialization
    void Start()
    {
        KnightsGuildSetting _setting = ClientData.GetGuildSetting();
        // The name length limit comes from the guild restriction settings, and any InputTextNum
        // counter is redrawn after the limit is set.
        nameInput.characterLimit = _setting.Restricts.nameLen;
        InputTextNum _inputTextNum = nameInput.GetComponent<InputTextNum>();
        if (_inputTextNum != null)
        {
            _inputTextNum.UpdateDisplay();
        }
    }

    // Update is called once per frame
    void Update()
    {

    }
}
