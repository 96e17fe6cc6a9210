// Stand-in for Control.LogicalToDeviceUnits (.NET 4.7), which Mono's Windows Forms lacks. It is
// compiled only when not building on Windows and scales by the display's DPI over 96.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Updater
{
    public partial class MainForm
    {
        new int LogicalToDeviceUnits( int value )
        {
            using ( Graphics graphics = Graphics.FromHwnd( IntPtr.Zero ) )
            {
                return (int)Math.Round( value * graphics.DpiX / 96 );
            }
        }
    }
}
