using UnityEngine;

/// <summary>
/// Holds no behaviour of its own.
/// </summary>
public class GuildMainPage : MonoBehaviour
{
    // Use this for initialization
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {

    }
}
