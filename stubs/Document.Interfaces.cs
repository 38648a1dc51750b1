// Stand-in for the host program's document interfaces; the real host is not part of this project.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using torneTec.BusNavigator.Automation;

namespace torneTec.BusNavigator.BusConfigurationDocument
{
    public interface IBnCollection<T> : IEnumerable<T>
    {
        int Count { get; }
        [IndexerName("At")]
        T this[int index] { get; }
        T Item(int index);
        T Add(T item);
        void Remove(T item);
    }

    public interface IBnMonitoringFilters : IBnCollection<IBnMonitoringFilter> { }

    public interface IBnLoggings : IBnCollection<IBnLogging> { }

    public interface IBnReplays : IBnCollection<IBnReplay> { }

    public interface INameEditable
    {
        string Name { get; set; }
    }

    public interface IDeletable
    {
        void Delete();
    }

    public interface IBnBusConfiguration
    {
        IBnMonitoringFilters MonitoringFilters { get; }
        IBnLoggings Loggings { get; }
        IBnCollection<IBnMonitor> Monitors { get; }
        IBnProcessor MasterProcessor { get; }
        IBnCollection<IBnProcessor> SlaveProcessors { get; }
        IBnCollection<IBnGateway> Gateways { get; }
    }

    public interface IBnProcessor
    {
        string Name { get; }
        IBnHardware CANHardware { get; }
        IBnHardware LINHardware { get; }
    }

    public interface IBnHardware
    {
        string Name { get; }
        BusType BusType { get; }
        IBnCollection<IBnController> Controllers { get; }
        IBnLoggings Loggings { get; }
        IBnMonitor Monitor { get; }
        IBnMonitoringFilters MonitoringFilters { get; }
    }

    public interface IBnController
    {
        string Name { get; }
        object Parent { get; }
        IBnMonitoringFilters MonitoringFilters { get; }
        IBnMonitor Monitor { get; }
        IBnLoggings Loggings { get; }
        IBnReplays Replays { get; }
        IBnCollection<IBnCommunicationMatrix> CommunicationMatrices { get; }
    }

    public interface IBnCommunicationMatrix
    {
        string Name { get; }
        string SourceDBCFile { get; }
        object Parent { get; }
        DataBaseType DataBaseType { get; }
        bool Active { get; }
        int VariationValue { get; }
        IBnCollection<IBnMessage> BusMessages { get; }
        IBnCollection<IBnNetworkNode> NetworkNodes { get; }
    }

    public interface IBnNetworkNode
    {
        string Name { get; }
        object Parent { get; }
        IBnCollection<IBnChannel> Channels { get; }
    }

    public interface IBnChannel
    {
        IBnCollection<IBnMessage> BusMessages { get; }
    }

    public interface IBnMessage
    {
        string Name { get; }
        ProtocolType ProtocolType { get; }
        bool Configured { get; }
        MessageType MessageType { get; }
        Direction Direction { get; }
        IBnCollection<IBnPhysicalSignal> PhysicalSignals { get; }
    }

    public interface IBnCANMessage : IBnMessage
    {
        bool Active { get; }
        IBnPhysicalSignal ModeSignal { get; }
    }

    public interface IAliasBusMessage
    {
        IBnMessage InternalMessage { get; }
    }

    public interface IBnPhysicalSignal
    {
        string Name { get; }
    }

    public interface IBnCANPhysicalSignal : IBnPhysicalSignal
    {
        bool ModeDependent { get; }
    }

    public interface IBnMonitoringFilter
    {
        string Name { get; }
        object Parent { get; }
        IBnMonitor Monitor { get; }
        IBnLoggings Loggings { get; }
    }

    public interface IBnMonitor
    {
        string Name { get; }
        object Parent { get; }
        bool ViewVisible { get; }
        bool IsMonitoring { get; }
    }

    public interface IBnLogging
    {
        object Parent { get; }
        bool IsLoggingRunning { get; }
    }

    public interface IBnReplay
    {
        object Parent { get; }
        bool IsReplayRunning { get; }
        bool Active { get; }
    }

    public interface IBnGateway
    {
        string Name { get; }
        IBnGatewayController GWController1 { get; }
        IBnGatewayController GWController2 { get; }
    }

    public interface IBnGatewayController
    {
        IBnController Controller { get; }
        IBnGatewayCommunicationMatrix GWCommunicationMatrix { get; }
    }

    public interface IBnGatewayCommunicationMatrix
    {
        IBnCommunicationMatrix CommunicationMatrix { get; }
    }
}
