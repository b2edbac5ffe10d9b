using System.Collections.Generic;

/// <summary>
/// StaticData/GenerateNameList.txt: the names offered when creating an avatar,
/// e.g. {"NameList":["Alden","Brea"]}.
/// </summary>
public class NameListTXT
{
	public List<string> NameList;
}
