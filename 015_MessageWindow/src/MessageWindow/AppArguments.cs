namespace MessageWindow
{
	/// <summary>
	/// The screen MessageWindow.exe shows; one per command line switch.
	/// </summary>
	public enum MessageMode
	{
		Monitor,
		AntiVirus,
		TrialExpired,
		BackupUpsell,
		TrialBoot,
		SecureBoot
	}

	public static class AppArguments
	{
		/// <summary>
		/// The first known switch decides, in any case ("/trialexpired" too). Without one, as
		/// when the settings program starts it after the first backup, the monitor introduction
		/// is shown.
		/// </summary>
		public static MessageMode GetMode(string[] args)
		{
			foreach (string arg in args)
			{
				switch (arg.ToUpperInvariant())
				{
					case "/ANTIVIRUS":
						return MessageMode.AntiVirus;
					case "/TRIALEXPIRED":
						return MessageMode.TrialExpired;
					case "/BACKUPUPSELL":
						return MessageMode.BackupUpsell;
					case "/TRIALBOOT":
						return MessageMode.TrialBoot;
					case "/SECUREBOOT":
						return MessageMode.SecureBoot;
				}
			}

			return MessageMode.Monitor;
		}
	}
}
