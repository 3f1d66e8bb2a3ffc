/*
 * Mirrors the SMTP password between the password box and the view's data context, loading it when
 * the context changes and writing it back on each edit.
 */
using System.Windows;
using System.Windows.Controls;

namespace CService.UI.WPF.Views.Tabs;

/// <summary>
/// Interaktionslogik für SettingsView.xaml
/// </summary>
public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        this.InitializeComponent();
        this.DataContextChanged += this.SettingsView_DataContextChanged;
    }

    private void SettingsView_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (this.DataContext != null)
        {
            // Late binding accepts any context type with an SmtpPassword property; one without it
            // fails at run time.
            dynamic d = this.DataContext;
            this.pwdBox.Password = d.SmtpPassword;
        }
    }

    private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        if (this.DataContext != null)
        {
            dynamic d = this.DataContext;
            // PasswordBox.Password is not a dependency property, so this handler stands in for a
            // binding.
            d.SmtpPassword = ((PasswordBox)sender).Password;
        }
    }
}
