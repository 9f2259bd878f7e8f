using System.Windows;
using Microsoft.VisualBasic;

namespace SimpleImageConverter
{
    public partial class App : Application
    {

    }
}
