using System;
using System.Windows;
using RestoreData;

namespace MainAccessHook
{
    /// <summary>
    /// App that captures arguments from command-line
    /// </summary>
    public class MyApplication
    {           
        /// <summary>
        /// Main - CMD args
        /// </summary>
        /// <param name="args"></param>
        [STAThread]
        public static void Main(string[] args)
        {
            bool runOnlyOneInstance = true;
            // The named mutex is held for the life of the process; a second launch sees createdNew
            // as false and exits with code 1.
            using (System.Threading.Mutex onlyOne = new System.Threading.Mutex(true, "RestoreData", out runOnlyOneInstance))
            {
                if (!runOnlyOneInstance) { Environment.Exit(1); } //only run one instance at any time

                //MAIN FORM
                try
                {
                    App app = new App();
                    app.InitializeComponent();
                    app.Run();                    
                    
                }
                catch (Exception ex)
                {
                    // MainWindow.Instance is dereferenced without a null check; logging here
                    // depends on that instance already existing.
                    if (MainWindow.Instance.mAppLog != null)
                    {
                        MainWindow.Instance.mAppLog.LogError("MyApplication.Main: Exception error=" + ex.Message);
                        MainWindow.Instance.mAppLog.LogError("MyApplication.Main: Exception error=" + ex.StackTrace);

                        if (ex.InnerException != null)
                        {
                            MainWindow.Instance.mAppLog.LogText("MyApplication.Main: InnerException error=" + ex.InnerException.Message);
                        }
                    }

                    //popup an error
                    System.Windows.MessageBox.Show("Restore app failed. Please check the log (RestoreData.log) for more details.");
                }
                finally
                {
                    //only 1 time application can run - and we will be closing it here
                    Environment.Exit(1);                    
                }            
            }

            Environment.Exit(1); //catch all for FAILED MUTEX
        }
    }
}
