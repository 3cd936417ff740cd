using System.Windows;

namespace ArtikNetworkMode
{
    public partial class App : Application
    {
    }
}
