using System.Windows;

namespace ClipWeaver;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{


}
