/*
 * Holds reward objects, a title label and a grid; Start and every Update call Modify, which has an
 * empty body.
 */
using UnityEngine;

public class UIKnightDungeonRewards : MonoBehaviour
{
    public GameObject[] rewardObjs;
    public UILabel titleLabel;
    public UIGrid rewardGrid;

    void Start()
    {
        Modify();
    }

    public void Modify()
    {
    }
    void Update()
    {
        Modify();
    }
}
