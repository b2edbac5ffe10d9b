/// <summary>
/// Avatar gender as stored in AvatarObject.gender (0 is female, as the lobby and the avatar sprite read it).
/// </summary>
public enum SexType
{
    Female = 0,
    Male = 1,
}
