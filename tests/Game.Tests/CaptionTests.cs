using UnityEngine;
using Xunit;

// Captions from the shipped language table, filled with arguments as the pages ask for them.
public class CaptionTests
{
	[Fact]
	public void CaptionIsFilledWithItsArgumentsAndTheServerDiffReplacesAnEntry()
	{
		EngineHost.Reset();
		LanguageLoader.LanguageVer = "TC";
		LanguageLoader.GetInstance().InitLanguageFile();
		try
		{
			// BaseLobbyMode's dismiss reward: a number and a nested caption.
			Assert.Equal("Team dismiss reward: 300, Karma", Caption.Get("TeamDismissReward", 300, Caption.Get("Karma")));
			// UISelectTeam passes its arguments as a string[].
			Assert.Equal("Team number: 2", Caption.Get("TeamNumber", new string[] { "2" }));
			// A key the table lacks shows as the key, arguments or not.
			Assert.Equal("error_NotInTable", Caption.Get("error_NotInTable", "-1"));

			// The server's langDiff (TitleMode/BaseLobbyMode after GetUserData) adds and replaces entries.
			LanguageLoader.GetInstance().AddNewEntries("error_WithCode\tCode {0}!\r\nNewKey\tLine\\nbreak\n");
			Assert.Equal("Code -2!", Caption.Get("error_WithCode", "-2"));
			Assert.Equal("Line\nbreak", Caption.Get("NewKey"));
			Assert.Equal("Karma", Caption.Get("Karma"));
		}
		finally
		{
			LanguageLoader.GetInstance().InitLanguageFile();
		}
	}
}
