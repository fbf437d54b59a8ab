/*
 * Declares an empty class with no members in the installer namespace.
 */
using System.Configuration.Install;
using System.Windows.Forms;

namespace AutoCADInstaller
{
    public class PlaceholderInstaller
    {
    }
}
