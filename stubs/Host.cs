// Stand-in for the host program's services (control interfaces, context menu provider, window
// messages); the real host is not part of this project.
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using torneTec.BusNavigator.BusConfigurationDocument;

namespace torneTec.BusNavigator.Internal
{
    public interface IBnBusNavigatorControlEvents { }

    public interface IBnBusNavigatorControl
    {
        void AddBusConfiguration(IBnBusNavigatorControlEvents NavigatorControlCallback, IBnBusConfiguration busConfiguration);
        void RemoveBusConfiguration(IBnBusConfiguration BusConfiguration);
        void SetParentWindowHandle(int handle);
        void SetContextMenuProvider(IBnContextMenuProvider ContextMenuProvider);
        int GetWindowHandle();
    }

    public interface IBnContextMenuProvider
    {
        ContextMenuStrip GetContextMenu(IBnMessage[] messages, IContainer container);
        ContextMenuStrip GetContextMenu(object item, IContainer container);
    }

    public interface IBnContextMenuProviderInternal
    {
        void HandleDoubleClick(object item);
    }

    /// <summary>
    /// Makes a menu in the given container that names the item, or the number of messages, and
    /// records each double-clicked item.
    /// </summary>
    public class ContextMenuProvider : IBnContextMenuProvider, IBnContextMenuProviderInternal
    {
        public readonly List<object> DoubleClickedItems = new List<object>();

        public ContextMenuStrip LastMenu { get; private set; }

        public ContextMenuStrip GetContextMenu(IBnMessage[] messages, IContainer container)
        {
            return MakeMenu(messages.Length + " messages", container);
        }

        public ContextMenuStrip GetContextMenu(object item, IContainer container)
        {
            return MakeMenu(item.ToString(), container);
        }

        public void HandleDoubleClick(object item)
        {
            DoubleClickedItems.Add(item);
        }

        private ContextMenuStrip MakeMenu(string text, IContainer container)
        {
            LastMenu = new ContextMenuStrip(container);
            LastMenu.Items.Add(text);
            return LastMenu;
        }
    }

    /// <summary>
    /// On Windows the message ids are registered window messages; here they are fixed values above
    /// WM_APP.
    /// </summary>
    public static class MonitoringAnimationNotifications
    {
        private const int WM_APP = 0x8000;

        public static readonly int m_msgCANMonitoringStarted = WM_APP + 1;
        public static readonly int m_msgCANMonitoringStopped = WM_APP + 2;
        public static readonly int m_msgLINMonitoringStarted = WM_APP + 3;
        public static readonly int m_msgLINMonitoringStopped = WM_APP + 4;
        public static readonly int m_msgAnimationStarted = WM_APP + 5;
        public static readonly int m_msgAnimationStopped = WM_APP + 6;

        public static bool m_bCANMonitoringRunning;
        public static bool m_bLINMonitoringRunning;
        public static bool m_bAnimationRunning;
    }
}
