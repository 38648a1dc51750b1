// Stand-in for the host program's internal interfaces, events and error handler; the real host
// is not part of this project.
using System;
using System.Collections.Generic;
using torneTec.BusNavigator.Automation;
using torneTec.BusNavigator.BusConfigurationDocument;

namespace torneTec.BusNavigator.Automation.Internal
{
    public enum NavigatorTreeType { TreeOfTypes, NetworknodeHierarchy, Master, Slave }

    public enum CommonError { TreeViewNotInitialized, ConfigurationNotInitialized }

    public enum Severity { Error }

    public enum DialogFormat { ShowBoth }

    /// <summary>
    /// Opens no dialog: each error goes to standard error and is kept in Messages.
    /// </summary>
    public static class ErrorHandler
    {
        public static readonly List<string> Messages = new List<string>();

        public static void Show(int errorCode, Severity severity, DialogFormat format)
        {
            Record(severity + " " + (CommonError)errorCode + " (" + format + ")");
        }

        public static void AddToLogFile(int errorCode, Severity severity)
        {
            Record(severity + " " + (CommonError)errorCode + " (log)");
        }

        public static void SetStackTraceMessage(string message)
        {
            Record(message);
        }

        private static void Record(string text)
        {
            Messages.Add(text);
            Console.Error.WriteLine(text);
        }
    }

    public delegate void FilterAdded(object sender, FilterEventArgs e);
    public delegate void FilterRemoved(object sender, FilterEventArgs e);
    public delegate void LoggerAdded(object sender, LoggerEventArgs e);
    public delegate void LoggerRemoved(object sender, LoggerEventArgs e);
    public delegate void ReplayAdded(object sender, ReplayEventArgs e);
    public delegate void ReplayRemoved(object sender, ReplayEventArgs e);
    public delegate void MatrixAdded(object sender, MatrixEventArgs e);
    public delegate void MatrixRemoved(object sender, MatrixEventArgs e);
    public delegate void MonitoringViewVisibleChanged(object sender, MonitoringViewVisibleChangedEventAgrs e);
    public delegate void MonitorNameChangedEventHandler(object sender, MonitorNameChangedEventArgs e);
    public delegate void VariationIndexChanged(object sender, VariationIndexEventArgs e);

    public class FilterEventArgs : EventArgs
    {
        public FilterEventArgs(IBnMonitoringFilter filter) { MonitorFilter = filter; }
        public IBnMonitoringFilter MonitorFilter { get; private set; }
    }

    public class LoggerEventArgs : EventArgs
    {
        public LoggerEventArgs(IBnLogging logger) { Logger = logger; }
        public IBnLogging Logger { get; private set; }
    }

    public class ReplayEventArgs : EventArgs
    {
        public ReplayEventArgs(IBnReplay replay) { Replay = replay; }
        public IBnReplay Replay { get; private set; }
    }

    public class MatrixEventArgs : EventArgs
    {
        public MatrixEventArgs(IBnCommunicationMatrix matrix) { CommunicationMatrix = matrix; }
        public IBnCommunicationMatrix CommunicationMatrix { get; private set; }
    }

    public class MonitoringViewVisibleChangedEventAgrs : EventArgs
    {
        public MonitoringViewVisibleChangedEventAgrs(bool viewVisible) { ViewVisible = viewVisible; }
        public bool ViewVisible { get; private set; }
    }

    public class MonitorNameChangedEventArgs : EventArgs { }

    public class VariationIndexEventArgs : EventArgs
    {
        public VariationIndexEventArgs(int prevIndex) { PrevIndex = prevIndex; }
        public int PrevIndex { get; private set; }
    }

    public interface IBusConfigurationInternal
    {
        string SystemName { get; }
        NavigatorTreeType TreeType { get; set; }
        event EventHandler BusConfigurationReloaded;
        void OnItemSelected(object item);
    }

    public interface IControllerInternal
    {
        VisualizationFilter VisualizationFilter { get; }
        event EventHandler VisualisationFilterSettingChanged;
    }

    public interface ICommunicationMatrixInternal
    {
        bool IsFixConnection { get; }
        event EventHandler ActiveStatusChangedEvent;
        event EventHandler UserCommunicationMatrixNameChangedEvent;
        event EventHandler UserCommunicationMatrixFixConnectionChanged;
        event VariationIndexChanged VariationIndexChanged;
    }

    public interface ICommunicationMatricesInternal
    {
        event MatrixAdded MatrixAddedEvent;
        event MatrixRemoved MatrixRemovedEvent;
    }

    public interface IMessageInternal
    {
        bool IsECUPresent { get; }
        string ToString(string format);
        event EventHandler ActivateStatusChanged;
        event EventHandler IDChanged;
        event EventHandler MessageConfiguredChangedEvent;
    }

    public interface ILINMessageInternal
    {
        string ToString(string format);
    }

    public interface IMonitoringFilterInternal
    {
        event EventHandler ActivateStatusChanged;
        event EventHandler FilterNameChanged;
    }

    public interface IMonitoringFiltersInternal
    {
        event FilterAdded FilterAddedEvent;
        event FilterRemoved FilterRemovedEvent;
    }

    public interface IMonitorInternal
    {
        event MonitoringViewVisibleChanged MonitoringViewVisibleChangedEvent;
        event EventHandler MonitoringStateChangedEvent;
        event MonitorNameChangedEventHandler MonitorNameChanged;
    }

    public interface ILoggingInternal
    {
        string Name { get; }
        event EventHandler LoggerActiveStateChangedEvent;
        event EventHandler LoggerRunningStateChangedEvent;
        event EventHandler LoggerNameChanged;
    }

    public interface ILoggingsInternal
    {
        event LoggerAdded LoggerAddedEvent;
        event LoggerRemoved LoggerRemovedEvent;
    }

    public interface IReplayInternal
    {
        string Name { get; }
        event EventHandler ReplayActiveStateChangedEvent;
        event EventHandler ReplayStateChangedEvent;
        event EventHandler ReplayNameChange;
    }

    public interface IReplaysInternal
    {
        event ReplayAdded ReplayAddedEvent;
        event ReplayRemoved ReplayRemovedEvent;
    }

    public interface IGatewayInternal
    {
        bool Active { get; }
        event EventHandler GatewayActiveStateChanged;
    }
}
