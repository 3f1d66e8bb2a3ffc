// Stand-in for the maker's selection behaviour (Ralvenor.UI.Wpf): hands a list's selected items to
// a view-model command each time the selection changes, since SelectedItems cannot be bound.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Ralvenor.UI.Wpf
{
    public static class SelectorExt
    {
        /// <summary>Executed with the grid's SelectedItems after each selection change.</summary>
        public static readonly DependencyProperty SelectedItemsCommandProperty =
            DependencyProperty.RegisterAttached("SelectedItemsCommand", typeof(ICommand), typeof(SelectorExt),
                new PropertyMetadata(null, OnSelectedItemsCommandChanged));

        public static ICommand GetSelectedItemsCommand(DependencyObject d) => (ICommand)d.GetValue(SelectedItemsCommandProperty);

        public static void SetSelectedItemsCommand(DependencyObject d, ICommand value) => d.SetValue(SelectedItemsCommandProperty, value);

        private static void OnSelectedItemsCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not MultiSelector selector)
            {
                return;
            }

            selector.SelectionChanged -= Selector_SelectionChanged;
            if (e.NewValue is not null)
            {
                selector.SelectionChanged += Selector_SelectionChanged;
            }
        }

        private static void Selector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var selector = (MultiSelector)sender;
            var items = selector.SelectedItems;
            var command = GetSelectedItemsCommand(selector);
            if (command?.CanExecute(items) == true)
            {
                command.Execute(items);
            }
        }
    }
}
