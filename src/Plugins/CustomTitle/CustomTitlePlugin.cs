/*
 * Prepares the custom-title plugin when it is constructed. It reads one settings snapshot and uses
 * it to switch the jump-list retriever on or off. It then moves a rules file from the data
 * directory to the local rules path and writes the default rules there if no file exists. Finally
 * it subscribes to later settings snapshots so the jump-list switch keeps following the setting.
 * Dispose ends that subscription and disposes the title retriever.
 */
using System;
using System.IO;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;

namespace Plugins.CustomTitle;

[Plugin]
public class CustomTitlePlugin : IDisposable
{
	private const string OldRulesFileName = "OLD_RULES_FILE_NAME";
	private const string JumpListEnabledSettingName = "JUMP_LIST_ENABLED_SETTING";
	private const string RulesFileCreatedMessage = "RULES_FILE_CREATED_MESSAGE {0}";

	private readonly CustomTitleRetreiver customTitleRetreiver;
	private readonly JumpListRecentFileRetriever jumpListRecentFileRetriever;
	private readonly IDisposable settingsSubscription;

	public CustomTitlePlugin(GlobalAppSettings appSettings, JumpListRecentFileRetriever jumpListRecentFileRetriever, CustomTitleRetreiver customTitleRetreiver)
	{
		this.jumpListRecentFileRetriever = jumpListRecentFileRetriever;
		var snapshot = appSettings.GetSnapshot(null, false);
		this.customTitleRetreiver = customTitleRetreiver;
		UpdateJumpListEnabled(snapshot);
		// The move runs before default creation, so a user-edited old file is not shadowed by a
		// freshly written default file.
		MoveOldRulesFile(Path.Combine(snapshot.DataDir(), OldRulesFileName), this.customTitleRetreiver.GetLocalRulesFilePath());
		CreateRulesFileIfMissing(this.customTitleRetreiver.GetLocalRulesFilePath());
		settingsSubscription = appSettings.SafeSubscribe<IGlobalAppSettingsSnapshot>(UpdateJumpListEnabled);
	}

	private void UpdateJumpListEnabled(IGlobalAppSettingsSnapshot snapshot)
	{
		bool? isEnabled = snapshot.Get<bool?>(JumpListEnabledSettingName);
		// A missing setting reads as null, and GetValueOrDefault turns it into false, so the jump
		// list stays disabled.
		jumpListRecentFileRetriever.SetIsEnabled(isEnabled.GetValueOrDefault());
	}

	private void MoveOldRulesFile(string oldPath, string newPath)
	{
		try
		{
			if (!File.Exists(oldPath))
				return;

			// An old file that still holds the default rules carries no edits, so it is deleted
			// rather than moved.
			if (File.ReadAllText(oldPath) == Resource.DefaultRules)
			{
				File.Delete(oldPath);
				return;
			}

			if (File.Exists(newPath))
			{
				// An edited file at the new path wins; the old file is left untouched.
				if (File.ReadAllText(newPath) != Resource.DefaultRules)
					return;

				// File.Move throws when the destination exists, so the default-content file is
				// removed first.
				File.Delete(newPath);
				File.Move(oldPath, newPath);
				return;
			}

			EnsureDirectoryExists(newPath);
			File.Move(oldPath, newPath);
		}
		catch (Exception ex)
		{
			// Failures are only logged, so plugin construction goes on.
			ApplicationLog.WriteError(ex);
		}
	}

	private void CreateRulesFileIfMissing(string path)
	{
		try
		{
			if (File.Exists(path))
				return;

			EnsureDirectoryExists(path);
			File.WriteAllText(path, Resource.DefaultRules);
			ApplicationLog.WriteInfo(RulesFileCreatedMessage, path);
		}
		catch (Exception ex)
		{
			ApplicationLog.WriteError(ex);
		}
	}

	private static void EnsureDirectoryExists(string filePath)
	{
		string directory = Path.GetDirectoryName(filePath);
		// Path.GetDirectoryName returns null for a root path, which skips creation.
		if (directory != null && !Directory.Exists(directory))
			Directory.CreateDirectory(directory);
	}

	public void Dispose()
	{
		settingsSubscription.Dispose();
		customTitleRetreiver.Dispose();
	}
}
