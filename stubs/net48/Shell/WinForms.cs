// Stand-in (Shell's net48 leg only, Mono): the WinForms members of .NET 5–8 that the Shell calls and
// that Mono's System.Windows.Forms lacks.
using System.Drawing;
using System.Windows.Forms;

namespace Dorvivo
{
    /// <summary>What the net8.0-windows build generates from the project: visual styles, GDI+ text.</summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}

namespace System
{
    internal static class WinFormsExtensions
    {
        extension(Control control)
        {
            /// <summary>The DPI of the display the control is drawn on.</summary>
            public int DeviceDpi
            {
                get
                {
                    using var g = control.CreateGraphics();
                    return (int)g.DpiX;
                }
            }
        }

        extension(Application)
        {
            /// <summary>Mono has no application-wide default font: nothing to set; Theme gives each control its font.</summary>
            public static void SetDefaultFont(Font font) { }
        }
    }
}
