using System.Windows;

namespace Samsung_Full_Firmware_Maker
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application
	{
	}
}
