/*
 * Carries a window manager event to observers: the source observable type plus an untyped info
 * object to cast by it.
 */
using System.Windows;
using WelsaRa.Common;
using WelsaRa.Common.Utilities;
using WelsaRa.Common.Interfaces;
using WelsaRa.Common.Enums;

using WelsaRa.Queue;
namespace WelsaRa.WindowsDesktop
{
    public class WindowManagerEvent
    {
        public ObservableTypes ObservableType { get; set; }
        public object EventInfo { get; set; }
    }
}
