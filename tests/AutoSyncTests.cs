/*
 * Checks a store opened under AutoSyncPropertyStore.Name: which of its flag properties count as
 * allowed, and that the sync-in-progress properties are written and read back.
 */
using System.IO;
using Xunit;

namespace Lannetra.Components.PropertyStore.Tests
{
	public class AutoSyncTests : StoreTest
	{
		public AutoSyncTests()
			: base(AutoSyncPropertyStore.Name)
		{
		}

		[Fact]
		public void AutoSync_ReadsTheAllowedFlags_AndWritesSyncInProgressOnlyWhenItDiffers()
		{
			AutoSyncPropertyStore.Initialize(Folder);
			Store.CreateProperty("Backup", true);
			Store.CreateProperty("Restore", false);
			// Update holds the text "true" rather than a Boolean and is expected to be left out of
			// the allowed flags.
			Store.CreateProperty("Update", "true");
			Store.CreateProperty("Import", true);

			Assert.Equal(AutoSyncPropertyStore.AutoSyncPropertyNames.Backup | AutoSyncPropertyStore.AutoSyncPropertyNames.Import,
				AutoSyncPropertyStore.IsAutoSyncAllowed());

			AutoSyncPropertyStore.SyncInProgressBool(true);
			Assert.True((bool)Store.GetProperty(AutoSyncPropertyStore.SyncInProgressPropertyName.SyncInProgressBool).GetValue());
			AutoSyncPropertyStore.SyncInProgressBool(false);
			Assert.False((bool)Store.GetProperty(AutoSyncPropertyStore.SyncInProgressPropertyName.SyncInProgressBool).GetValue());

			AutoSyncPropertyStore.SyncInProgressText("copying");
			string file = FileOf("SyncInProgressText");
			// The file's last write time is compared to show that writing the same text again
			// leaves the file untouched.
			var written = File.GetLastWriteTimeUtc(file);
			AutoSyncPropertyStore.SyncInProgressText("copying");
			Assert.Equal(written, File.GetLastWriteTimeUtc(file));
			AutoSyncPropertyStore.SyncInProgressText("done");
			Assert.Equal("done", (string)Store.GetProperty(AutoSyncPropertyStore.SyncInProgressPropertyName.SyncInProgressText).GetValue());
		}
	}
}
