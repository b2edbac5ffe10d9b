using System;
using System.IO;
using System.Reflection;
using CodeStage.AntiCheat.ObscuredTypes;
using UnityEngine;
using Xunit;

// What the game keeps on the device: the encrypted battle save and the client flags.
public class LocalDataTests
{
	static void FreshDevice()
	{
		EngineHost.Reset();
		EngineHost.PersistentDataPath = Path.Combine(Path.GetTempPath(), "localdata-" + Guid.NewGuid().ToString("N"));
	}

	// A restart starts a new process: ClientFlag's in-memory copy is gone.
	static void Restart()
	{
		EngineHost.Reset();
		typeof(ClientFlag).GetField("flags", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
	}

	[Fact]
	public void BattleSaveIsStoredEncryptedWithItsMd5AndReadsBackWithTheSameKey()
	{
		FreshDevice();
		const string key = "ENCRYPTION_KEY_PLACEHOLDER";
		const string iv = "ENCRYPTION_IV_PLACEHOLDER";
		string save = "12\n{\"StageID\":3,\"AreaName\":\"第一章\"}";

		// As SceneController.SaveBattleStatus writes it.
		string json = DeEncode.EncryptString(save, key, iv);
		LocalFileHandler.instance.Save(json, "RC_TacticsSave");
		LocalFileHandler.instance.Save(DeEncode.GetMd5Hash(json), "RC_TacticsSaveKey");

		string stored = LocalFileHandler.instance.Load("RC_TacticsSave");
		Assert.DoesNotContain("StageID", stored);
		Assert.Equal(LocalFileHandler.instance.Load("RC_TacticsSaveKey"), DeEncode.GetMd5Hash(stored));
		Assert.Equal(save, DeEncode.Decrypt(stored, key, iv));
		string other;
		try { other = DeEncode.Decrypt(stored, "ANOTHER_KEY", iv); }
		catch (System.Security.Cryptography.CryptographicException) { other = null; }
		Assert.NotEqual(save, other);

		// Clearing the save (stage ended, tutorial) leaves an empty file, which the title reads as "no battle to resume".
		LocalFileHandler.instance.Save(string.Empty, "RC_TacticsSave");
		Assert.Equal(string.Empty, LocalFileHandler.instance.Load("RC_TacticsSave"));
	}

	[Fact]
	public void FlagsAreKeptAcrossARestart()
	{
		FreshDevice();
		Restart();
		Assert.Equal(0, ClientFlag.Get("newGift"));
		Assert.Equal(string.Empty, ClientFlag.GetStr("SupplySkillTime"));

		ClientFlag.Set("newGift", 1);
		ClientFlag.Set("newPost", 1);
		ClientFlag.SetStr("SupplySkillTime", "1700000000");
		ClientFlag.Set("newPost", 0);

		Restart();
		Assert.Equal(1, ClientFlag.Get("newGift"));
		Assert.Equal(0, ClientFlag.Get("newPost"));
		Assert.Equal("1700000000", ClientFlag.GetStr("SupplySkillTime"));

		// Another device (another data folder) starts with no flags.
		FreshDevice();
		Restart();
		Assert.Equal(0, ClientFlag.Get("newGift"));
	}
}
