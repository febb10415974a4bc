using System.Windows;

namespace NOCDashboard.App;

public partial class App : Application
{
}
