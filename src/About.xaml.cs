/*
 * Shows an information window derived from CustomWindow that closes itself when its OK button is
 * clicked; the main window opens it modally.
 */
using System.Windows;
using System.Windows.Controls;
using CustomControls;

namespace Samsung_Full_Firmware_Maker
{
	/// <summary>
	/// Interaction logic for About.xaml
	/// </summary>
	public partial class About : CustomWindow
	{
		public About()
		{
			this.InitializeComponent();
		}

		private void btnOk_Click(object sender, RoutedEventArgs e)
		{
			this.Close();
		}
	}
}
