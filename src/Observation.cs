using System.Drawing.Imaging;
using System.Runtime.Serialization.Json;
using System.Security.Principal;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Forms = System.Windows.Forms;

namespace GuardDesk
{
    internal sealed class Observation
    {
        internal string Address;
        internal string Country;
    }
}
