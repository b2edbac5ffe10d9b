using System.Collections.Generic;

/// <summary>
/// A speaker's lines from StaticData/TipsDialog: gossip is the list of lines drawn from at random.
/// </summary>
public class BaseDialogObject
{
	public List<string> gossip = new List<string>();
}
