using System.Windows;

namespace SimpleImageConverter
{
    public partial class App : Application
    {

    }
}
