using System.Windows;

namespace TruckStudioUpdater
{
    public partial class App : Application
    {
    }
}
