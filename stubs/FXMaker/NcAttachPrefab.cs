// Stand-in for FXMaker's effect scripts (NcEffect): the component that attaches a prefab to an effect; it only holds its place here.
using UnityEngine;

public class NcAttachPrefab : MonoBehaviour
{
}
