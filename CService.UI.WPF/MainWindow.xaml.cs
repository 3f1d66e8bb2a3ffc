/*
 * Hosts the main view model and routes its life cycle through the window. When the data context
 * becomes a MainViewModel, the view model gets a way to run code on the UI thread, and once loaded
 * it receives the native window handle and a close callback. A close started by the user is
 * cancelled and handed to the view model's Exit. The view model then raises OnRequestClose, which
 * sets a flag and closes the window for real, and at that point the window's size, position and
 * state are saved as user preferences.
 */
using CService.ViewModels;
using Ralvenor.UI.Wpf;
using NLog;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;

namespace CService.UI.WPF
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : ResizableWindow
    {
        /// <summary>
        /// Set only by the view model's close request, so Window_Closing can tell a close the view
        /// model asked for from one started by the user.
        /// </summary>
        private bool _closeRequested = false;

        private readonly Logger logger = LogManager.GetCurrentClassLogger();

        public MainWindow()
        {
            this.InitializeComponent();

            Style = (Style)this.FindResource(typeof(Window));

            this.StateChanged += MainWindow_StateChanged;

            Loaded += MainWindow_Loaded;

            DataContextChanged += MainWindow_DataContextChanged;
        }

        private void MainWindow_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.DataContext is MainViewModel vm)
            {
                // Dispatcher.Invoke blocks the calling thread until the action has run on this
                // window's UI thread, so the view model can safely touch UI objects from any
                // thread.
                vm.RunDispAction = (a) => Dispatcher.Invoke(a);
            }
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            var vm = DataContext as MainViewModel;

            Activate();
            Focus();

            if (vm is not null)
            {
                // The native handle exists only once the window has a source, so it is passed here
                // after loading rather than in the constructor.
                vm.SetWindowHandle(new WindowInteropHelper(this).Handle);
                vm.OnRequestClose += (s, m) => 
                {
                    _closeRequested = true;
                    Dispatcher.Invoke(new Action(() => 
                    {
                        Close();
                    }));
                };
            }

            SetWindowIcon();
        }

        private void MainWindow_StateChanged(object sender, EventArgs e)
        {
            SetWindowIcon();
        }

        private void SetWindowIcon()
        {
            var vm = DataContext as MainViewModel;

            if (vm is null)
            {
                return;
            }

            // Passes true while the window is normal or minimized and false when it is maximized;
            // this runs on load and again on each state change.
            vm.ChangeWindowState(WindowState != WindowState.Maximized);
        }

        ~MainWindow()
        {
            LogManager.Shutdown();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if(!_closeRequested)
            {
                if (DataContext is MainViewModel vm)
                {
                    // Cancelling keeps the window open while Exit runs on a worker thread; when
                    // the view model raises OnRequestClose, this handler runs again with the flag
                    // set and the close goes through. With no MainViewModel the window closes at
                    // once.
                    e.Cancel = true;

                    Task.Run(() => vm.Exit(true));
                }
            }

            if(e.Cancel)
            {
                return;
            }

            // Reached only for a close that is not cancelled; WindowState is stored as its integer
            // value.
            var prefs = new Ralvenor.UI.Wpf.Preferences.UserPreferences
            {
                WindowHeight = this.Height,
                WindowWidth = this.Width,
                WindowTop = this.Top,
                WindowLeft = this.Left,
                WindowState = (int)this.WindowState
            };

            prefs.Save();
        }

        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);

            // Topmost is switched on at initialization and off once content is rendered, so the
            // window comes up above others without staying pinned there.
            Topmost = false;
        }
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);

            Topmost = true;
        }
    }
}
