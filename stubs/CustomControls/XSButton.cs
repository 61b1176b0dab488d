// Stand-in for the CustomControls library: a plain push button.
using System.Windows.Controls;

namespace CustomControls
{
    public class XSButton : Button
    {
    }
}
