using Microsoft.Maui.Controls;

namespace NorvaDex.App.Views;

public partial class AccountPage : ContentPage
{
    sealed partial class PageHelper
    {
        /// <summary>
        /// Explicit empty constructor.
        /// </summary>
        public PageHelper() { }
    }
}
