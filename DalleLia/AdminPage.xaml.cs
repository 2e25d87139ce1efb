/*
 * Code-behind for an admin page that only loads its XAML layout when constructed.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace DalleLia
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AdminPage : ContentPage
    {
        public AdminPage(string StationId)
        {
            InitializeComponent();
        }
    }
}
