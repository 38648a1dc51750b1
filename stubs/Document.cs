// Stand-in for the host program's bus configuration document; the real host is not part of this
// project. A host builds a configuration from these classes; their setters and collections raise
// the change events that the navigator follows.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using torneTec.BusNavigator.Automation;
using torneTec.BusNavigator.Automation.Internal;

namespace torneTec.BusNavigator.BusConfigurationDocument
{
    public abstract class DocumentItem
    {
        internal Action m_RemoveFromCollection;

        protected DocumentItem(string name)
        {
            Name = name;
        }

        public virtual string Name { get; set; }

        public object Parent { get; internal set; }

        public override string ToString()
        {
            return Name;
        }

        protected T Adopt<T>(T child)
        {
            DocumentItem item = child as DocumentItem;
            if (item != null)
            {
                item.Parent = this;
            }
            return child;
        }
    }

    /// <summary>
    /// Items added take the owner as their parent unless they already have one (a message keeps its
    /// matrix when it is also put on a network node's channel).
    /// </summary>
    public class ItemCollection<T> : IBnCollection<T> where T : class
    {
        private readonly List<T> m_Items = new List<T>();
        private readonly object m_Owner;

        public ItemCollection(object owner)
        {
            m_Owner = owner;
        }

        public int Count { get { return m_Items.Count; } }

        [IndexerName("At")]
        public T this[int index] { get { return m_Items[index]; } }

        public T Item(int index)
        {
            return m_Items[index];
        }

        public T Add(T item)
        {
            DocumentItem documentItem = item as DocumentItem;
            if (documentItem != null)
            {
                if (documentItem.Parent == null)
                {
                    documentItem.Parent = m_Owner;
                }
                documentItem.m_RemoveFromCollection = () => Remove(item);
            }
            m_Items.Add(item);
            OnAdded(item);
            return item;
        }

        public void Remove(T item)
        {
            if (m_Items.Remove(item))
            {
                OnRemoved(item);
            }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return m_Items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        protected virtual void OnAdded(T item) { }

        protected virtual void OnRemoved(T item) { }
    }

    public class MonitoringFilters : ItemCollection<IBnMonitoringFilter>, IBnMonitoringFilters, IMonitoringFiltersInternal
    {
        public MonitoringFilters(object owner) : base(owner) { }

        public event FilterAdded FilterAddedEvent;
        public event FilterRemoved FilterRemovedEvent;

        protected override void OnAdded(IBnMonitoringFilter item)
        {
            FilterAddedEvent?.Invoke(this, new FilterEventArgs(item));
        }

        protected override void OnRemoved(IBnMonitoringFilter item)
        {
            FilterRemovedEvent?.Invoke(this, new FilterEventArgs(item));
        }
    }

    public class Loggings : ItemCollection<IBnLogging>, IBnLoggings, ILoggingsInternal
    {
        public Loggings(object owner) : base(owner) { }

        public event LoggerAdded LoggerAddedEvent;
        public event LoggerRemoved LoggerRemovedEvent;

        protected override void OnAdded(IBnLogging item)
        {
            LoggerAddedEvent?.Invoke(this, new LoggerEventArgs(item));
        }

        protected override void OnRemoved(IBnLogging item)
        {
            LoggerRemovedEvent?.Invoke(this, new LoggerEventArgs(item));
        }
    }

    public class Replays : ItemCollection<IBnReplay>, IBnReplays, IReplaysInternal
    {
        public Replays(object owner) : base(owner) { }

        public event ReplayAdded ReplayAddedEvent;
        public event ReplayRemoved ReplayRemovedEvent;

        protected override void OnAdded(IBnReplay item)
        {
            ReplayAddedEvent?.Invoke(this, new ReplayEventArgs(item));
        }

        protected override void OnRemoved(IBnReplay item)
        {
            ReplayRemovedEvent?.Invoke(this, new ReplayEventArgs(item));
        }
    }

    public class CommunicationMatrices : ItemCollection<IBnCommunicationMatrix>, ICommunicationMatricesInternal
    {
        public CommunicationMatrices(object owner) : base(owner) { }

        public event MatrixAdded MatrixAddedEvent;
        public event MatrixRemoved MatrixRemovedEvent;

        protected override void OnAdded(IBnCommunicationMatrix item)
        {
            MatrixAddedEvent?.Invoke(this, new MatrixEventArgs(item));
        }

        protected override void OnRemoved(IBnCommunicationMatrix item)
        {
            MatrixRemovedEvent?.Invoke(this, new MatrixEventArgs(item));
        }
    }

    public class BusConfiguration : DocumentItem, IBnBusConfiguration, IBusConfigurationInternal
    {
        private IBnProcessor m_MasterProcessor;

        public BusConfiguration(string systemName) : base(systemName)
        {
            MonitoringFilters = new MonitoringFilters(this);
            Loggings = new Loggings(this);
            Monitors = new ItemCollection<IBnMonitor>(this);
            SlaveProcessors = new ItemCollection<IBnProcessor>(this);
            Gateways = new ItemCollection<IBnGateway>(this);
        }

        public event EventHandler BusConfigurationReloaded;

        public string SystemName { get { return Name; } }
        public NavigatorTreeType TreeType { get; set; }
        public object SelectedItem { get; private set; }
        public IBnMonitoringFilters MonitoringFilters { get; private set; }
        public IBnLoggings Loggings { get; private set; }
        public IBnCollection<IBnMonitor> Monitors { get; private set; }
        public IBnCollection<IBnProcessor> SlaveProcessors { get; private set; }
        public IBnCollection<IBnGateway> Gateways { get; private set; }

        public IBnProcessor MasterProcessor
        {
            get { return m_MasterProcessor; }
            set { m_MasterProcessor = Adopt(value); }
        }

        public void OnItemSelected(object item)
        {
            SelectedItem = item;
        }

        public void Reload()
        {
            BusConfigurationReloaded?.Invoke(this, EventArgs.Empty);
        }
    }

    public class Processor : DocumentItem, IBnProcessor
    {
        private IBnHardware m_CANHardware;
        private IBnHardware m_LINHardware;

        public Processor(string name) : base(name) { }

        public IBnHardware CANHardware
        {
            get { return m_CANHardware; }
            set { m_CANHardware = Adopt(value); }
        }

        public IBnHardware LINHardware
        {
            get { return m_LINHardware; }
            set { m_LINHardware = Adopt(value); }
        }
    }

    public class Hardware : DocumentItem, IBnHardware
    {
        public Hardware(string name, BusType busType) : base(name)
        {
            BusType = busType;
            Controllers = new ItemCollection<IBnController>(this);
            Loggings = new Loggings(this);
            Monitor = Adopt(new Monitor(name + " Monitor"));
            MonitoringFilters = new MonitoringFilters(this);
        }

        public BusType BusType { get; private set; }
        public IBnCollection<IBnController> Controllers { get; private set; }
        public IBnLoggings Loggings { get; private set; }
        public IBnMonitor Monitor { get; private set; }
        public IBnMonitoringFilters MonitoringFilters { get; private set; }
    }

    public class Controller : DocumentItem, IBnController, IControllerInternal
    {
        private VisualizationFilter m_VisualizationFilter;

        public Controller(string name) : base(name)
        {
            MonitoringFilters = new MonitoringFilters(this);
            Monitor = Adopt(new Monitor(name + " Monitor"));
            Loggings = new Loggings(this);
            Replays = new Replays(this);
            CommunicationMatrices = new CommunicationMatrices(this);
        }

        public event EventHandler VisualisationFilterSettingChanged;

        public IBnMonitoringFilters MonitoringFilters { get; private set; }
        public IBnMonitor Monitor { get; private set; }
        public IBnLoggings Loggings { get; private set; }
        public IBnReplays Replays { get; private set; }
        public IBnCollection<IBnCommunicationMatrix> CommunicationMatrices { get; private set; }

        public VisualizationFilter VisualizationFilter
        {
            get { return m_VisualizationFilter; }
            set
            {
                m_VisualizationFilter = value;
                VisualisationFilterSettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public class CommunicationMatrix : DocumentItem, IBnCommunicationMatrix, ICommunicationMatrixInternal, INameEditable
    {
        private bool m_Active;
        private bool m_IsFixConnection;
        private int m_VariationValue;

        /// <summary>A variation value of -1 means none.</summary>
        public CommunicationMatrix(string name, string sourceDBCFile, DataBaseType dataBaseType, int variationValue) : base(name)
        {
            SourceDBCFile = sourceDBCFile;
            DataBaseType = dataBaseType;
            m_VariationValue = variationValue;
            BusMessages = new ItemCollection<IBnMessage>(this);
            NetworkNodes = new ItemCollection<IBnNetworkNode>(this);
        }

        public event EventHandler ActiveStatusChangedEvent;
        public event EventHandler UserCommunicationMatrixNameChangedEvent;
        public event EventHandler UserCommunicationMatrixFixConnectionChanged;
        public event VariationIndexChanged VariationIndexChanged;

        public string SourceDBCFile { get; private set; }
        public DataBaseType DataBaseType { get; private set; }
        public IBnCollection<IBnMessage> BusMessages { get; private set; }
        public IBnCollection<IBnNetworkNode> NetworkNodes { get; private set; }

        public override string Name
        {
            get { return base.Name; }
            set
            {
                base.Name = value;
                UserCommunicationMatrixNameChangedEvent?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool Active
        {
            get { return m_Active; }
            set
            {
                m_Active = value;
                ActiveStatusChangedEvent?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool IsFixConnection
        {
            get { return m_IsFixConnection; }
            set
            {
                m_IsFixConnection = value;
                UserCommunicationMatrixFixConnectionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public int VariationValue
        {
            get { return m_VariationValue; }
            set
            {
                int previous = m_VariationValue;
                m_VariationValue = value;
                VariationIndexChanged?.Invoke(this, new VariationIndexEventArgs(previous));
            }
        }
    }

    public class NetworkNode : DocumentItem, IBnNetworkNode
    {
        public NetworkNode(string name) : base(name)
        {
            Channels = new ItemCollection<IBnChannel>(this);
        }

        public IBnCollection<IBnChannel> Channels { get; private set; }
    }

    public class Channel : DocumentItem, IBnChannel
    {
        public Channel(string name) : base(name)
        {
            BusMessages = new ItemCollection<IBnMessage>(this);
        }

        public IBnCollection<IBnMessage> BusMessages { get; private set; }
    }

    /// <summary>
    /// A message shows as its name with the ID in hex.
    /// </summary>
    public abstract class BusMessage : DocumentItem, IBnMessage, IMessageInternal
    {
        private bool m_Configured;
        private bool m_Active;
        private int m_ID;

        protected BusMessage(string name, int id, ProtocolType protocolType, Direction direction, MessageType messageType) : base(name)
        {
            m_ID = id;
            ProtocolType = protocolType;
            Direction = direction;
            MessageType = messageType;
            m_Configured = true;
            PhysicalSignals = new ItemCollection<IBnPhysicalSignal>(this);
        }

        public event EventHandler ActivateStatusChanged;
        public event EventHandler IDChanged;
        public event EventHandler MessageConfiguredChangedEvent;

        public ProtocolType ProtocolType { get; private set; }
        public MessageType MessageType { get; private set; }
        public Direction Direction { get; private set; }
        public IBnCollection<IBnPhysicalSignal> PhysicalSignals { get; private set; }

        public bool IsECUPresent
        {
            get { return ConfigurationHelper.GetNetworkNodes(this).Count > 0; }
        }

        public bool Configured
        {
            get { return m_Configured; }
            set
            {
                m_Configured = value;
                MessageConfiguredChangedEvent?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool Active
        {
            get { return m_Active; }
            set
            {
                m_Active = value;
                ActivateStatusChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public int ID
        {
            get { return m_ID; }
            set
            {
                m_ID = value;
                IDChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public string ToString(string format)
        {
            return Name + " (0x" + m_ID.ToString(format) + ")";
        }

        public override string ToString()
        {
            return ToString("x");
        }
    }

    public class CANMessage : BusMessage, IBnCANMessage
    {
        public CANMessage(string name, int id, Direction direction, MessageType messageType)
            : base(name, id, ProtocolType.CAN, direction, messageType) { }

        public IBnPhysicalSignal ModeSignal { get; set; }
    }

    public class LINMessage : BusMessage, ILINMessageInternal
    {
        public LINMessage(string name, int id, Direction direction, MessageType messageType)
            : base(name, id, ProtocolType.LIN, direction, messageType) { }
    }

    /// <summary>
    /// Another network node's view of a CAN message: everything is forwarded to the message it
    /// wraps, so its events are raised with that message as sender.
    /// </summary>
    public class AliasBusMessage : DocumentItem, IBnCANMessage, IMessageInternal, IAliasBusMessage
    {
        private readonly CANMessage m_Message;

        public AliasBusMessage(CANMessage message) : base(message.Name)
        {
            m_Message = message;
        }

        public event EventHandler ActivateStatusChanged
        {
            add { m_Message.ActivateStatusChanged += value; }
            remove { m_Message.ActivateStatusChanged -= value; }
        }

        public event EventHandler IDChanged
        {
            add { m_Message.IDChanged += value; }
            remove { m_Message.IDChanged -= value; }
        }

        public event EventHandler MessageConfiguredChangedEvent
        {
            add { m_Message.MessageConfiguredChangedEvent += value; }
            remove { m_Message.MessageConfiguredChangedEvent -= value; }
        }

        public IBnMessage InternalMessage { get { return m_Message; } }
        public override string Name { get { return m_Message.Name; } }
        public ProtocolType ProtocolType { get { return m_Message.ProtocolType; } }
        public bool Configured { get { return m_Message.Configured; } }
        public MessageType MessageType { get { return m_Message.MessageType; } }
        public Direction Direction { get { return m_Message.Direction; } }
        public IBnCollection<IBnPhysicalSignal> PhysicalSignals { get { return m_Message.PhysicalSignals; } }
        public bool Active { get { return m_Message.Active; } }
        public IBnPhysicalSignal ModeSignal { get { return m_Message.ModeSignal; } }
        public bool IsECUPresent { get { return m_Message.IsECUPresent; } }

        public string ToString(string format)
        {
            return m_Message.ToString(format);
        }

        public override string ToString()
        {
            return m_Message.ToString();
        }
    }

    public class PhysicalSignal : DocumentItem, IBnCANPhysicalSignal
    {
        public PhysicalSignal(string name, bool modeDependent) : base(name)
        {
            ModeDependent = modeDependent;
        }

        public bool ModeDependent { get; private set; }
    }

    public class MonitoringFilter : DocumentItem, IBnMonitoringFilter, IMonitoringFilterInternal, INameEditable, IDeletable
    {
        private bool m_Active;

        public MonitoringFilter(string name) : base(name)
        {
            Monitor = Adopt(new Monitor(name + " Monitor"));
            Loggings = new Loggings(this);
        }

        public event EventHandler ActivateStatusChanged;
        public event EventHandler FilterNameChanged;

        public IBnMonitor Monitor { get; private set; }
        public IBnLoggings Loggings { get; private set; }

        public override string Name
        {
            get { return base.Name; }
            set
            {
                base.Name = value;
                FilterNameChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool Active
        {
            get { return m_Active; }
            set
            {
                m_Active = value;
                ActivateStatusChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public void Delete()
        {
            m_RemoveFromCollection();
        }
    }

    public class Monitor : DocumentItem, IBnMonitor, IMonitorInternal, INameEditable
    {
        private bool m_ViewVisible;
        private bool m_IsMonitoring;

        public Monitor(string name) : base(name) { }

        public event MonitoringViewVisibleChanged MonitoringViewVisibleChangedEvent;
        public event EventHandler MonitoringStateChangedEvent;
        public event MonitorNameChangedEventHandler MonitorNameChanged;

        public override string Name
        {
            get { return base.Name; }
            set
            {
                base.Name = value;
                MonitorNameChanged?.Invoke(this, new MonitorNameChangedEventArgs());
            }
        }

        public bool ViewVisible
        {
            get { return m_ViewVisible; }
            set
            {
                m_ViewVisible = value;
                MonitoringViewVisibleChangedEvent?.Invoke(this, new MonitoringViewVisibleChangedEventAgrs(value));
            }
        }

        public bool IsMonitoring
        {
            get { return m_IsMonitoring; }
            set
            {
                m_IsMonitoring = value;
                MonitoringStateChangedEvent?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public class Logging : DocumentItem, IBnLogging, ILoggingInternal, INameEditable, IDeletable
    {
        private bool m_IsLoggingRunning;

        public Logging(string name) : base(name) { }

        /// <summary>Declared by the host's interface; the stand-in keeps no active state that would raise it.</summary>
        public event EventHandler LoggerActiveStateChangedEvent { add { } remove { } }
        public event EventHandler LoggerRunningStateChangedEvent;
        public event EventHandler LoggerNameChanged;

        public override string Name
        {
            get { return base.Name; }
            set
            {
                base.Name = value;
                LoggerNameChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool IsLoggingRunning
        {
            get { return m_IsLoggingRunning; }
            set
            {
                m_IsLoggingRunning = value;
                LoggerRunningStateChangedEvent?.Invoke(this, EventArgs.Empty);
            }
        }

        public void Delete()
        {
            m_RemoveFromCollection();
        }
    }

    public class Replay : DocumentItem, IBnReplay, IReplayInternal, INameEditable, IDeletable
    {
        private bool m_IsReplayRunning;
        private bool m_Active;

        public Replay(string name) : base(name) { }

        public event EventHandler ReplayActiveStateChangedEvent;
        public event EventHandler ReplayStateChangedEvent;
        public event EventHandler ReplayNameChange;

        public override string Name
        {
            get { return base.Name; }
            set
            {
                base.Name = value;
                ReplayNameChange?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool IsReplayRunning
        {
            get { return m_IsReplayRunning; }
            set
            {
                m_IsReplayRunning = value;
                ReplayStateChangedEvent?.Invoke(this, EventArgs.Empty);
            }
        }

        public bool Active
        {
            get { return m_Active; }
            set
            {
                m_Active = value;
                ReplayActiveStateChangedEvent?.Invoke(this, EventArgs.Empty);
            }
        }

        public void Delete()
        {
            m_RemoveFromCollection();
        }
    }

    public class GatewayCommunicationMatrix : IBnGatewayCommunicationMatrix
    {
        public GatewayCommunicationMatrix(IBnCommunicationMatrix matrix) { CommunicationMatrix = matrix; }

        public IBnCommunicationMatrix CommunicationMatrix { get; private set; }
    }

    /// <summary>
    /// One side of a gateway; a controller gateway's side has no matrix.
    /// </summary>
    public class GatewayController : IBnGatewayController
    {
        public GatewayController(IBnController controller, IBnCommunicationMatrix matrix)
        {
            Controller = controller;
            GWCommunicationMatrix = new GatewayCommunicationMatrix(matrix);
        }

        public IBnController Controller { get; private set; }
        public IBnGatewayCommunicationMatrix GWCommunicationMatrix { get; private set; }
    }

    public class Gateway : DocumentItem, IBnGateway, IGatewayInternal
    {
        private bool m_Active;

        public Gateway(string name, IBnGatewayController side1, IBnGatewayController side2) : base(name)
        {
            GWController1 = side1;
            GWController2 = side2;
        }

        public event EventHandler GatewayActiveStateChanged;

        public IBnGatewayController GWController1 { get; private set; }
        public IBnGatewayController GWController2 { get; private set; }

        public bool Active
        {
            get { return m_Active; }
            set
            {
                m_Active = value;
                GatewayActiveStateChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public static class ConfigurationHelper
    {
        public static IBnBusConfiguration GetBusConfiguration(object item)
        {
            return FindAncestor<IBnBusConfiguration>(item);
        }

        public static IBnCommunicationMatrix GetCommunicationMatrix(IBnMessage message)
        {
            return FindAncestor<IBnCommunicationMatrix>(message);
        }

        /// <summary>The controller's Standard matrix with the given variation value, else null.</summary>
        public static IBnCommunicationMatrix GetCorrespondingRTDB(IBnController controller, int variationValue)
        {
            foreach (IBnCommunicationMatrix matrix in controller.CommunicationMatrices)
            {
                if (matrix.DataBaseType == DataBaseType.Standard && matrix.VariationValue == variationValue)
                {
                    return matrix;
                }
            }
            return null;
        }

        /// <summary>
        /// Every network node of the message's matrix whose channels hold the message or an alias of
        /// it, mapped to the instance held there.
        /// </summary>
        public static Dictionary<IBnNetworkNode, IBnMessage> GetNetworkNodes(IBnMessage message)
        {
            Dictionary<IBnNetworkNode, IBnMessage> networkNodes = new Dictionary<IBnNetworkNode, IBnMessage>();
            IBnCommunicationMatrix matrix = GetCommunicationMatrix(message);
            if (matrix != null)
            {
                foreach (IBnNetworkNode networkNode in matrix.NetworkNodes)
                {
                    foreach (IBnChannel channel in networkNode.Channels)
                    {
                        foreach (IBnMessage held in channel.BusMessages)
                        {
                            IAliasBusMessage alias = held as IAliasBusMessage;
                            if (held == message || (alias != null && alias.InternalMessage == message))
                            {
                                networkNodes[networkNode] = held;
                            }
                        }
                    }
                }
            }
            return networkNodes;
        }

        public static Direction GetDirection(VisualizationFilter filter)
        {
            switch (filter)
            {
                case VisualizationFilter.RX:
                    return Direction.SEND;
                case VisualizationFilter.TX:
                    return Direction.RECEIVE;
                default:
                    return Direction.RXTX;
            }
        }

        private static T FindAncestor<T>(object item) where T : class
        {
            while (item != null && !(item is T))
            {
                DocumentItem documentItem = item as DocumentItem;
                item = documentItem == null ? null : documentItem.Parent;
            }
            return item as T;
        }
    }
}
