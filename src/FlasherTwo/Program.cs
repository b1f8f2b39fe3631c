/*
 * Lets only one copy of the app run at a time by using a named mutex; a second launch shows a
 * warning and exits, and the first opens RecoveryForm.
 */
namespace FlasherTwo
{
    static class Program
    {
        private static Mutex mutex;

        [STAThread]
        static void Main()
        {
            // Asks to own the mutex at once; isNewInstance is false when another process already
            // created a mutex with this name.
            mutex = new Mutex(true, "RecoveryFlasher", out var isNewInstance);

            if (!isNewInstance)
            {
                MessageBox.Show("Приложение уже запущено.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            
            
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            ApplicationConfiguration.Initialize();
            Application.Run(new RecoveryForm());
        }
    }
}
