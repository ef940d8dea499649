using System.Drawing;

namespace OpaqueTaskbar.Properties
{
    /// <summary>
    /// The tray menu images, embedded in the assembly
    /// </summary>
    internal static class Resources
    {
        internal static Bitmap opp
        {
            get { return new Bitmap(typeof(Resources), "opp.png"); }
        }

        internal static Bitmap trp
        {
            get { return new Bitmap(typeof(Resources), "trp.png"); }
        }
    }
}
