/*
 * Allows only one running instance of the WPF app by using a named system mutex at startup.
 */
using System.Windows;

namespace MeltaVo
{
    public partial class App : Application
    {
        /// <summary>
        /// The static field keeps the owned mutex referenced while the app runs.
        /// </summary>
        private static System.Threading.Mutex? _tekil;

        protected override void OnStartup(StartupEventArgs e)
        {
            // Tek kopya: zaten acik baska bir MeltaVo varsa ikincisi kapanir.
            _tekil = new System.Threading.Mutex(true, "MeltaVo_TekKopya_9F2A",
                                                 out bool ilkKez);
            if (!ilkKez)
            {
                MessageBox.Show("MeltaVo zaten açık.", "MeltaVo",
                                 MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown();
                // Returning skips base.OnStartup, so the second instance does no further startup
                // work.
                return;
            }

            base.OnStartup(e);
        }
    }
}
