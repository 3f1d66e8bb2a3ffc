/*
 * Dialog window whose code-behind covers what bindings can't do here. It keeps the view model's
 * SmtpPassword and a PasswordBox in step, because PasswordBox.Password is not bindable: a
 * DataContext change writes the view model's value into the box, and each PasswordChanged writes
 * the box's value back. On load it hands its native window handle to a
 * SendJournalSettingsEditViewModel. It closes on Escape once the view model agrees, and a
 * left-button drag moves it.
 */
using CService.ViewModels.Window;
using Ralvenor.UI.Common.ViewModels;
using Ralvenor.UI.Wpf;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Task = System.Threading.Tasks.Task;
namespace CService.UI.WPF.Windows
{
    /// <summary>
    /// Interaction logic for SendJournalSettingsEditWindow.xaml
    /// </summary>
    public partial class SendJournalSettingsEditWindow : Window
    {
        #region Constructor

        public SendJournalSettingsEditWindow()
        {
            InitializeComponent();
            // Derived windows don't get the implicit Window style, so it is looked up by type key
            // and set explicitly.
            Style = (Style)FindResource(typeof(Window));

            DataContextChanged += SendJournalSettingsEditWindow_DataContextChanged;
            Loaded += SendJournalSettingsEditWindow_Loaded;
            PreviewKeyDown += ResizableWindow_OnPreviewKeyDown;
        }

        #endregion

        #region Window event handlers

        private void ResizableWindow_OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so
            // both cases are normalized before matching Escape.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;

            switch (key)
            {
                case (Key.Escape):
                    {
                        if (this.DataContext is ViewModelExt vm)
                        {
                            // RequestClose is awaited on a worker thread, so Close must be
                            // marshalled back through the Dispatcher; a false result leaves the
                            // window open, and a DataContext that is not a ViewModelExt makes
                            // Escape do nothing.
                            Task.Run(async () =>
                            {
                                if (await vm.RequestClose())
                                {
                                    base.Dispatcher.Invoke(() =>
                                    {
                                        Close();
                                    });
                                }
                            });
                        }

                        break;
                    }
            }
        }

        private void SendJournalSettingsEditWindow_Loaded(object sender, RoutedEventArgs e)
        {
            this.LoadCompanyResources();

            SendJournalSettingsEditViewModel vm = DataContext as SendJournalSettingsEditViewModel;

            if (vm != null)
            {
                vm.SetWindowHandle(new WindowInteropHelper(this).Handle);
            }
        }

        private void OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left mouse button is down, so this handler belongs on a
            // left-button-down event.
            DragMove();
        }

        private void SendJournalSettingsEditWindow_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (DataContext != null)
            {
                // dynamic resolves SmtpPassword at run time, so any DataContext with that property
                // works; setting Password here raises PasswordChanged, which writes the same value
                // back.
                pwdBox.Password = ((dynamic)DataContext).SmtpPassword;
            }
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Each change copies the full plain-text password into the view model's SmtpPassword.
            if (DataContext != null)
            {
                ((dynamic)DataContext).SmtpPassword = ((System.Windows.Controls.PasswordBox)sender).Password;
            }
        }
        #endregion
    }
}
