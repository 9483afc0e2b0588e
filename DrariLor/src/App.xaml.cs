using System.Windows;

namespace DrariLor;

public partial class App : Application
{
}
