/*
 * Carries one navigation request: the source and target pages, an optional parameter, and how to
 * display the target.
 */
using System;

namespace DataAcquisition.Services.Navigation
{
    public class NavigationEventArgs : EventArgs
    {
        public NavigationPage FromPage { get; set; }
        public NavigationPage ToPage { get; set; }
        public object Parameters { get; set; }
        public NavigationMode Mode { get; set; }
    }
}
