using System.Windows;

namespace GoStreamVideoCountdown
{
    public partial class App : Application
    {
    }

}
