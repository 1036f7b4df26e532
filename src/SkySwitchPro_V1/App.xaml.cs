using System.Windows;

namespace SkySwitchPro_V1;

public partial class App : Application
{
}
