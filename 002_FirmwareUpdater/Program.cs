/*
 * Runs the updater window as a single instance. A named mutex is taken without waiting: the first
 * process opens the View form, a second only shows a warning, and any exception is shown as a
 * message box.
 */
namespace MELTETIX.FirmwareUpdater
{
    using System;
    using System.Windows.Forms;
    using System.Threading;

    using MELTETIX.FirmwareUpdater.Properties;

    static class Program
	{
		[STAThread]
		static void Main()
        {
            try
            {
                // 복수 실행 금지 >>>
                Mutex dup = new Mutex(false, Application.ProductName);
                if (dup.WaitOne(0, false))
                {
		            Application.EnableVisualStyles();
		            Application.SetCompatibleTextRenderingDefault(false);
		            Application.Run(new View());
                }
                else
                {
                    MessageBox.Show(Resources.MSG_MULTIPLE_LAUNCH);
                }

                // Keeps the mutex reachable until the form has closed, so the garbage collector
                // cannot drop it while the window is running.
                GC.KeepAlive(dup);
                dup.Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
		}
	} //! class Program
} //! namespace MELTETIX.FirmwareUpdater
