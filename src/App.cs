using System;
using System.Globalization;
using System.Threading;
using System.Windows;

namespace sImage
{
    public class App : Application
    {
        #region Start Up

        private Mutex _mutex;

        protected override void OnStartup(StartupEventArgs e)
        {
            bool createdNew;
            _mutex = new Mutex(true, "sImage", out createdNew);

            if (!createdNew)
            {
                var window = new Window {Visibility = Visibility.Hidden};
                window.Show();

                MessageBox.Show(sImage.Properties.Resources.sImageInstanceIsAlreadyRunning,
                    sImage.Properties.Resources.TitlesImage,
                    MessageBoxButton.OK, MessageBoxImage.Asterisk);

                Current.Shutdown();
            }

            base.OnStartup(e);
        }

        private App()
        {
            string cultureName = CultureInfo.CurrentCulture.Name;
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(cultureName);
        }

        /// <summary>
        /// Application Entry Point.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            var splash = new SplashScreen("images/splash.png");
            splash.Show(true);

            var app = new App();
            app.InitializeComponent();
            app.Run();
        }

        public void InitializeComponent()
        {
            this.StartupUri = new Uri("MainWindow.xaml", UriKind.Relative);
        }

        #endregion
    }
}
