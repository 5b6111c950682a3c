/*
 * Declares Icons, a Page subclass with no members of its own.
 */
using System.Windows;
using System.Windows.Controls;

namespace teeDataAcquisitionWpf.Assets.Icons
{
    public class Icons : Page
    {
    }
}
