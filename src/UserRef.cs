/// <summary>
/// Data holder with three string properties, __type, className and objectId, all unset by default.
/// </summary>
public class UserRef
{
    public UserRef()
    {
    }

    public string __type { get; set; }

    public string className { get; set; }

    public string objectId { get; set; }
}
