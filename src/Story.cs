/// <summary>
/// The units' back stories, read from the captions ("story_" and the unit id).
/// </summary>
public class Story
{
	private static Story instance;

	public static Story Instance
	{
		get
		{
			if (instance == null)
			{
				instance = new Story();
			}
			return instance;
		}
	}

	public string getUnitStory(int unitID)
	{
		return Caption.Get("story_" + unitID.ToString());
	}
}
