/// <summary>
/// Field-only record of one guild invite: UID, sender, guild ID, active flag and update-time
/// string.
/// </summary>
public class InviteJoinGuildObject
{
	public string UID;

	public string from;

	public string guildID;

	public bool active;

	public string updatedAt;
}
