using System.Windows;

namespace CountrySwitch
{
    public partial class App : Application
    {
    }
}
