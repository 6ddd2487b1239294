namespace MainAccessHook
{
	using System;
	using System.Threading;

	/// <summary>
	/// Entry point: a single MessageWindow runs at a time, as with the suite's other programs.
	/// </summary>
	public class MyApplication
	{
		[STAThread]
		public static void Main(string[] args)
		{
			bool createdNew;

			// The named mutex is held until the window closes; a second copy started meanwhile
			// (for example a /TrialExpired while the upsell is open) exits with code 1 at once.
			using (Mutex mutex = new Mutex(true, "MessageWindow", out createdNew))
			{
				if (!createdNew)
				{
					Environment.Exit(1);
				}

				try
				{
					MessageWindow.App app = new MessageWindow.App();
					app.InitializeComponent();
					app.Run();
				}
				catch (Exception ex)
				{
					if (MessageWindow.MainWindow.mLog != null)
					{
						MessageWindow.MainWindow.mLog.LogError("MyApplication.Main: Exception error=" + ex.Message);
					}
				}
			}

			// No caller reads the exit code; 1 as in the suite's other programs.
			Environment.Exit(1);
		}
	}
}
