/*
 * Serializable data holder for an avatar record. It has a name, string identifiers, integer IDs
 * for class, face, hair and three colors, a gender value, and creation and update times kept as
 * plain strings.
 */
using System;

[Serializable]
public class AvatarObject
{
    /// <summary>
    /// The parameterless constructor sets nothing, so strings start null and integers start at
    /// zero.
    /// </summary>
    public AvatarObject()
    {
    }

    public string name { get; set; }
    public string UID { get; set; }
    public int classID { get; set; }
    public int faceID { get; set; }
    public int hairID { get; set; }
    public int hairColorID { get; set; }
    public int skinColorID { get; set; }
    public int eyesColorID { get; set; }

    public int gender { get; set; }

    public string objectId { get; set; }

    public string createdAt { get; set; }

    public string updatedAt { get; set; }
}
