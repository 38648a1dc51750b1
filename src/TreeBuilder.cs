/*
 * Builds and maintains a WinForms tree that mirrors a bus configuration. The root node is the
 * configuration itself, followed by its monitoring filters, loggers and monitors, then processors
 * with their CAN and LIN hardware, controllers, communication matrices, messages and signals, and
 * finally gateways. Each node made by CreateExtendedNode holds its model object in Tag, and all
 * later lookups find nodes by reference comparison of that Tag, so a parent must already be in the
 * tree before any child that locates it through GetTreeNode is built. Creating a node subscribes
 * the builder to that object's model events, and UnRegisterEvents walks a subtree to drop those
 * subscriptions before nodes are removed. The event handlers re-run themselves on the tree view's
 * thread when raised elsewhere, then add, remove, rename or re-icon nodes.
 */
#region USING_DIRECTIVES

using System;
using System.Drawing;
using System.Drawing.Printing;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Diagnostics;

using torneTec.BusNavigator.BusConfigurationDocument;
using torneTec.BusNavigator.Automation;
using torneTec.BusNavigator.Automation.Internal;
using System.Windows.Forms.VisualStyles;

#endregion

namespace torneTec.BusNavigator.BusNavigatorControl
{
    /// <summary>
    /// This is the base builder class. All configuration tree ui related builder classes should be derived 
    /// from this class. 
    /// </summary>
    public abstract class TreeBuilder
    {
        #region Members

        #region String Constants

        /// <summary>
        /// Icon keys: GetNodeImageIndex uses each value both as the ImageList key and as the
        /// resource name it loads, so changing a value changes which resource image a node shows.
        /// </summary>
        protected const string Configuration = "Configuration";
        protected const string RootNode = "RootNode";
        protected const string Controller = "Controller";
        protected const string ActivatedRTDB = "ActivatedRTDB";
        protected const string DisabledRTDB = "DisabledRTDB";
        protected const string MsgSig = "MessageSig";
        protected const string FilterActive = "MonitorFilter_Active";
        protected const string FilterDeactive = "MonitorFilter";
        protected const string DbcExt = ".dbc";
        protected const string NetworkNode = "NetworkNode";
        protected const string DeactiveGateWay = "NonOperationalGateway";
        protected const string ActiveGateWay = "OperationalGateway";
        protected const string ModeDependentSig = "ModeDependentSignal";
        protected const string ModeManagerSig = "ModeManagerSignal";
        protected const string ActivatedUDDB = "ActivatedUDDB";
        protected const string DisabledUDDB = "DisabledUDDB";
        protected const string ActivatedDynamicTXRXMessage = "ActiveDynamicTXRXMessage";
        protected const string ActivatedDynamicRXMessage = "ActivatedDynamicRXMessage";
        protected const string ActivatedDynamicTXMessage = "ActivatedDynamicTXMessage";
        protected const string RXMessage = "RXMessage";
        protected const string TXMessage = "TXMessage";
        protected const string RXTXMessage = "RXTXMessage";
        protected const string Processor = "Processor";
        protected const string RTCANHW = "RTCANHW";
        protected const string RTLINHW = "RTLINHW";
        protected const string NotRunningLogger = "DisableLogger";
        protected const string RunningLogger = "ActiveLogger";        
        protected const string NotRunningMonitor = "DisableMonitor";
        protected const string RunningMonitor = "ActiveMonitor";
        protected const string NotRunningReplay = "ActiveReplay";
        protected const string RunningReplay = "EnabledReplay";
        protected const string ActiveReplay = "ActiveReplay";
        protected const string InActiveReplay = "DisableReplay";
        

        #endregion String Constants

        /// <summary>
        /// Member stores the tree view being operated an hence the all tree operation shoudl be occured in this 
        /// tree view. 
        /// </summary>
        private CustomTreeView m_treeView = null;

        #endregion Members

        #region Enum defintion

        /// <summary>
        /// Chooses how CreateExtendedNode places a new child: Add appends it after the parent's
        /// existing children, Insert computes a position instead.
        /// </summary>
        protected enum NodeAddType
        {
            Add = 0,
            Insert
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Protected, so only derived builders are instantiated; the tree view is either assigned
        /// through TreeView or created on first use.
        /// </summary>
        protected TreeBuilder()
        {
        }

        #endregion Constructors

        #region Public methods

        /// <summary>
        /// Builds the tree.
        /// </summary>
        /// <param name="busConfiguration">The Bus configuration.</param>
        public void BuildTree(IBnBusConfiguration busConfiguration)
        {
            // A null configuration is ignored and the tree is left unchanged.
            if (busConfiguration != null)
            {
                // The root and everything under it is built first; the root is added to the tree
                // view inside BuildTreeInternal, so later Tag lookups can reach it.
                TreeNode rootNode = BuildTreeInternal(busConfiguration);
                // Gateways are appended after the processor nodes, so they end up last among the
                // root's children.
                BuildGateWayNode(rootNode, busConfiguration);
                
                rootNode.Expand();
            }
        }

        /// <summary>
        /// Removes the tree.
        /// </summary>
        /// <param name="busConfiguration">The bus configuration.</param>
        public void RemoveTree(IBnBusConfiguration busConfiguration)
        {
            // Finds the configuration's node anywhere in the tree by reference comparison of Tag;
            // if it has no node, nothing happens.
            TreeNode treeViewNode = GetTreeNode(busConfiguration);
            if (treeViewNode != null)
            {
                // The whole subtree is unsubscribed before the node leaves the tree, so model
                // events no longer run handlers for objects that are gone from the view.
                UnRegisterEvents(treeViewNode);
                // Removal is from the root collection, which is where BuildTreeInternal places the
                // configuration node.
                TreeView.Nodes.Remove(treeViewNode);
            }
        }

        #endregion Public methods

    
        #region Protected Abstract methods

        /// <summary>
        /// Created lazily, so a builder used before a view is assigned works on its own
        /// CustomTreeView; every lookup and image call goes through this property.
        /// </summary>
        internal CustomTreeView TreeView
        {
            get
            {
                if (m_treeView == null)
                {
                    m_treeView = new CustomTreeView();
                }
                return m_treeView;
            }
            set
            {
                // Assigning the same instance again does nothing; assigning a different view does
                // not move existing nodes or subscriptions to it.
                if (value != m_treeView)
                {
                    m_treeView = value;
                }
            }
        }

        /// <summary>
        /// Creates the extended node.
        /// </summary>
        /// <param name="iconName">Name of the icon.</param>
        /// <param name="parentNode">The parent node.</param>
        /// <param name="item">The item.</param>
        /// <returns></returns>
        protected virtual TreeNode CreateExtendedNode(string iconName, TreeNode parentNode,
            object item, NodeAddType addType)
        {
            // When item is null, nothing is created or attached and null is returned.
            TreeNode treeViewNode = null;
            // Set only for messages, monitoring filters, loggers and replays. With Insert, this
            // makes the node's position come from GetLastIndex, which keeps these kinds grouped;
            // all other kinds are inserted at position 0.
            bool configureObject = false;
            if (item != null)
            {
                treeViewNode = new TreeNode();
                treeViewNode.Tag = item;
                // The type tests run in order and the first match wins, so an object implementing
                // several of these interfaces is named and subscribed by the earliest branch. An
                // item matching none of them keeps an empty name and text, but still gets an icon
                // and is attached.
                if (item is IBnBusConfiguration)
                {
                    // The configuration node is named by SystemName, read through the internal
                    // configuration interface.
                    treeViewNode.Name = (item as IBusConfigurationInternal).SystemName;
                    treeViewNode.Text = treeViewNode.Name;
                    // Subscribing as each node is created pairs with UnRegisterEvents, which
                    // dispatches on the same kinds of Tag. Processors, network nodes and physical
                    // signals get no subscriptions.
                    RegisterConfigurationEvents(item as IBnBusConfiguration);
                }                
                else if (item is IBnProcessor)
                {
                    treeViewNode.Name = (item as IBnProcessor).Name;
                    treeViewNode.Text = (item as IBnProcessor).Name;
                }
                else if (item is IBnHardware)
                {
                    treeViewNode.Name = (item as IBnHardware).Name;
                    treeViewNode.Text = (item as IBnHardware).Name;
                    RegisterHardwareEvents(item as IBnHardware);
                }
                else if (item is IBnController)
                {
                    treeViewNode.Name = (item as IBnController).Name;
                    treeViewNode.Text = (item as IBnController).Name;
                    RegisterControllerEvents(item as IBnController);
                }
                else if (item is IBnCommunicationMatrix)
                {
                    IBnCommunicationMatrix matrix = item as IBnCommunicationMatrix;
                    treeViewNode.Name = matrix.Name;
                    // Default text shows the source file; for example, matrix Body with
                    // SourceDBCFile body reads Body [body].
                    treeViewNode.Text = matrix.Name + " [" + matrix.SourceDBCFile + "]";
                    if (matrix.Parent is IBnController)
                    {
                        IBnController controller = matrix.Parent as IBnController;
                        if (controller.Parent is IBnHardware)
                        {
                            IBnHardware busHardware = controller.Parent as IBnHardware;

                            // On CAN hardware the extension is added, giving Body [body.dbc]. A
                            // variant matrix without a fixed connection instead reads Body[] with
                            // no file.
                            if (busHardware.BusType == BusType.CAN)
                            {
                                treeViewNode.Text = matrix.Name + " [" + matrix.SourceDBCFile + ".dbc]";
                                if (matrix.DataBaseType == DataBaseType.Variant &&
                                     (!(item as ICommunicationMatrixInternal).IsFixConnection))
                                {
                                    treeViewNode.Text = matrix.Name + "[]";
                                }
                            }
                        }
                    }
                    // This covers the matrix itself and the dynamic messages it holds; see
                    // RegisterCommunicationMatrixEvents.
                    RegisterCommunicationMatrixEvents(matrix);
                }
                else if (item is IBnNetworkNode)
                {
                    treeViewNode.Name = (item as IBnNetworkNode).Name;
                    treeViewNode.Text = (item as IBnNetworkNode).Name;
                }
                else if (item is IBnMessage)
                {
                    treeViewNode.Name = (item as IBnMessage).Name;
                    // LIN and other messages are formatted through different internal interfaces,
                    // both with the format string x. Name stays the plain message name, so a
                    // message node's Name and Text differ.
                    if ((item as IBnMessage).ProtocolType == ProtocolType.LIN)
                    {
                        treeViewNode.Text = (item as ILINMessageInternal).ToString("x");
                    }
                    else
                    {
                        treeViewNode.Text = (item as IMessageInternal).ToString("x");
                    }

                    configureObject = true;
                    RegisterMessageEvents(item as IBnMessage);
                }
                else if (item is IBnPhysicalSignal)
                {
                    treeViewNode.Name = (item as IBnPhysicalSignal).Name;
                    treeViewNode.Text = (item as IBnPhysicalSignal).Name;
                }
                else if (item is IBnMonitoringFilter)
                {
                    treeViewNode.Name = (item as IBnMonitoringFilter).Name;
                    configureObject = true;
                    treeViewNode.Text = (item as IBnMonitoringFilter).Name;
                    RegisterMonitorFilterEvents(item as IBnMonitoringFilter);
                }                
                else if (item is IBnGateway)
                {
                    treeViewNode.Name = (item as IBnGateway).Name;
                    // The text adds the two controller or matrix names; for example, GW1 joining
                    // CAN1 and CAN2 reads GW1[CAN1-CAN2].
                    treeViewNode.Text = GetGatewayName(item as IBnGateway);
                    RegisterGatewayEvents(item as IBnGateway);
                }
                else if (item is IBnLogging)
                {
                    treeViewNode.Name = (item as ILoggingInternal).Name;
                    treeViewNode.Text = (item as ILoggingInternal).Name;
                    configureObject = true;
                    RegisterLoggerEvents(item as IBnLogging);
                }
                else if (item is IBnMonitor)
                {
                    treeViewNode.Name = (item as IBnMonitor).Name;
                    treeViewNode.Text = (item as IBnMonitor).Name;
                    RegisterMonitorEvents(item as IBnMonitor);
                }
                else if (item is IBnReplay)
                {
                    treeViewNode.Name = (item as IReplayInternal).Name;
                    treeViewNode.Text = (item as IReplayInternal).Name;
                    configureObject = true;
                    RegisterReplayEvents(item as IBnReplay);
                }

                // SelectedImageIndex is set to the same index, so selecting the node does not
                // change its picture.
                treeViewNode.ImageIndex = treeViewNode.SelectedImageIndex = GetNodeImageIndex(iconName);
                // With no parent the node is returned unattached and the caller must place it, as
                // BuildTreeInternal does for the root.
                if (parentNode != null)
                {
                    if (addType == NodeAddType.Add)
                    {
                        parentNode.Nodes.Add(treeViewNode);
                    }
                    else if (addType == NodeAddType.Insert)
                    {
                        // Example, when the tags are of the Monitor and Logging classes: inserting
                        // a third logger among children Monitor, Logging, Logging, Controller
                        // gives index 3, right after the existing loggers.
                        if (configureObject)
                        {
                            int index = GetLastIndex(parentNode,treeViewNode.Tag);
                            parentNode.Nodes.Insert(index, treeViewNode);
                        }
                        else
                        {
                            // Other kinds, such as monitors, go to the top of the parent's
                            // children.
                            parentNode.Nodes.Insert(0, treeViewNode);
                        }
                   }
                }
            }
            return treeViewNode;
        }

        #endregion

        #region Register events
        /// <summary>
        /// Each Register method has an UnRegister counterpart that removes the same handlers.
        /// Removing with a newly built delegate works because delegates compare equal by target and
        /// method.
        /// </summary>
        private void RegisterGatewayEvents(IBnGateway thisGateway)
        {
            (thisGateway as IGatewayInternal).GatewayActiveStateChanged += new EventHandler(OnGatewayActiveStateChanged);
        }

        /// <summary>
        /// Called from UnRegisterEvents when a gateway node is removed.
        /// </summary>
        private void UnRegisterGatewayEvents(IBnGateway thisGateway)
        {
            (thisGateway as IGatewayInternal).GatewayActiveStateChanged -= new EventHandler(OnGatewayActiveStateChanged);
        }

        /// <summary>
        /// Three replay events are watched: the active state and running state change the icon, and
        /// a name change renames the node.
        /// </summary>
        private void RegisterReplayEvents(IBnReplay iBnReplay)
        {
            (iBnReplay as IReplayInternal).ReplayActiveStateChangedEvent += new EventHandler(OnReplayActiveStateChangedEvent);
            (iBnReplay as IReplayInternal).ReplayStateChangedEvent += new EventHandler(OnReplayRunningStateChanged);
            (iBnReplay as IReplayInternal).ReplayNameChange += new EventHandler(OnReplayNameChange);
        }

        /// <summary>
        /// When raised off the UI thread, the handler re-enters itself through Invoke with the same
        /// arguments, which blocks until it has run. On the UI thread it updates the replay node's
        /// icon.
        /// </summary>
        private void OnReplayRunningStateChanged(object sender, EventArgs e)
        {
            if (!this.TreeView.InvokeRequired)
            {
                TreeNode node = GetTreeNode(sender);
                IBnReplay thisReplay = sender as IBnReplay;
                if (thisReplay != null && node != null)
                {
                    // Running shows RunningReplay, otherwise ActiveReplay.
                    // OnReplayActiveStateChangedEvent chooses between ActiveReplay and
                    // InActiveReplay instead, so whichever of the two events fires last decides
                    // the icon.
                    string replayIconName = thisReplay.IsReplayRunning ? RunningReplay : ActiveReplay;
                    node.ImageIndex = node.SelectedImageIndex = GetNodeImageIndex(replayIconName);
                }
            }
            else
            {
                EventHandler handler = new EventHandler(OnReplayRunningStateChanged);
                this.TreeView.Invoke(handler, sender, e);
            }
        }

        /// <summary>
        /// Both Name and Text are reset to the replay's current name; a replay without a node is
        /// ignored.
        /// </summary>
        private void OnReplayNameChange(object sender, EventArgs e)
        {
            if (!this.TreeView.InvokeRequired)
            {
                TreeNode node = GetTreeNode(sender);
                IBnReplay thisReplay = sender as IBnReplay;
                if (node != null && thisReplay != null)
                {
                    node.Name = (thisReplay as IReplayInternal).Name;
                    node.Text = (thisReplay as IReplayInternal).Name;
                }
            }
            else
            {
                EventHandler handler = new EventHandler(OnReplayNameChange);
                this.TreeView.Invoke(handler, sender, e);
            }
        }
        /// <summary>
        /// A subscription left behind would keep this builder referenced from the replay's events.
        /// </summary>
        private void UnRegisterReplayEvents(IBnReplay iBnReplay)
        {
            (iBnReplay as IReplayInternal).ReplayActiveStateChangedEvent -= new EventHandler(OnReplayActiveStateChangedEvent);
            (iBnReplay as IReplayInternal).ReplayStateChangedEvent -= new EventHandler(OnReplayRunningStateChanged);
            (iBnReplay as IReplayInternal).ReplayNameChange -= new EventHandler(OnReplayNameChange);
        }

        /// <summary>
        /// Active-state changes go to an empty handler, while running-state and name changes update
        /// the node.
        /// </summary>
        private void RegisterLoggerEvents(IBnLogging iBnLogging)
        {
            (iBnLogging as ILoggingInternal).LoggerActiveStateChangedEvent += new EventHandler(OnLoggerActiveStateChangedEvent);
            (iBnLogging as ILoggingInternal).LoggerRunningStateChangedEvent += new EventHandler(OnLoggerRunningStateChanged);
            (iBnLogging as ILoggingInternal).LoggerNameChanged += new EventHandler(OnLoggerNameChanged);
        }

        /// <summary>
        /// The icon switches between RunningLogger and NotRunningLogger according to
        /// IsLoggingRunning.
        /// </summary>
        private void OnLoggerRunningStateChanged(object sender, EventArgs e)
        {
            if (!this.TreeView.InvokeRequired)
            {
                TreeNode node = GetTreeNode(sender);
                IBnLogging thisLogger = sender as IBnLogging;
                if (thisLogger != null && node != null)
                {
                    string loggerIconName = thisLogger.IsLoggingRunning ? RunningLogger : NotRunningLogger;
                    node.ImageIndex = node.SelectedImageIndex = GetNodeImageIndex(loggerIconName);
                }
            }
            else
            {
                EventHandler handler = new EventHandler(OnLoggerRunningStateChanged);
                this.TreeView.Invoke(handler, sender, e);
            }
        }
        
        private void UnRegisterLoggerEvents(IBnLogging iBnLogging)
        {
            (iBnLogging as ILoggingInternal).LoggerActiveStateChangedEvent -= new EventHandler(OnLoggerActiveStateChangedEvent);
            (iBnLogging as ILoggingInternal).LoggerRunningStateChangedEvent -= new EventHandler(OnLoggerRunningStateChanged);
            (iBnLogging as ILoggingInternal).LoggerNameChanged -= new EventHandler(OnLoggerNameChanged);
        }

        /// <summary>
        /// Subscribes to the filter itself and to the monitor and logger collection it owns. This
        /// lets monitor and logger nodes under the filter appear, disappear and change icon along
        /// with the model.
        /// </summary>
        private void RegisterMonitorFilterEvents(IBnMonitoringFilter iBnMonitoringFilter)
        {
            (iBnMonitoringFilter.Monitor as IMonitorInternal).MonitoringViewVisibleChangedEvent +=
                new MonitoringViewVisibleChanged(OnMonitoringViewVisibleChangedEvent);

            (iBnMonitoringFilter as IMonitoringFilterInternal).ActivateStatusChanged +=
                new EventHandler(OnActivateStatusChanged);
            (iBnMonitoringFilter as IMonitoringFilterInternal).FilterNameChanged += new EventHandler(OnFilterNameChanged);
            (iBnMonitoringFilter.Loggings as ILoggingsInternal).LoggerAddedEvent +=
                new LoggerAdded(OnLoggerAddedEvent);
            (iBnMonitoringFilter.Loggings as ILoggingsInternal).LoggerRemovedEvent +=
               new LoggerRemoved(OnLoggerRemovedEvent);
            (iBnMonitoringFilter.Monitor as IMonitorInternal).MonitoringStateChangedEvent +=
                new EventHandler(OnMonitoringStateChanged);

        }

        /// <summary>
        /// Removes the six subscriptions made in RegisterMonitorFilterEvents. Monitor and Loggings
        /// are read again here, so they must be the same objects as at registration for the
        /// handlers to be removed.
        /// </summary>
        private void UnRegisterMonitorFilterEvents(IBnMonitoringFilter iBnMonitoringFilter)
        {
            (iBnMonitoringFilter.Monitor as IMonitorInternal).MonitoringViewVisibleChangedEvent -=
                new MonitoringViewVisibleChanged(OnMonitoringViewVisibleChangedEvent);

            (iBnMonitoringFilter as IMonitoringFilterInternal).ActivateStatusChanged -=
                new EventHandler(OnActivateStatusChanged);
            (iBnMonitoringFilter as IMonitoringFilterInternal).FilterNameChanged -= new EventHandler(OnFilterNameChanged);
            (iBnMonitoringFilter.Loggings as ILoggingsInternal).LoggerAddedEvent -=
                new LoggerAdded(OnLoggerAddedEvent);
            (iBnMonitoringFilter.Loggings as ILoggingsInternal).LoggerRemovedEvent -=
               new LoggerRemoved(OnLoggerRemovedEvent);
            (iBnMonitoringFilter.Monitor as IMonitorInternal).MonitoringStateChangedEvent -=
                new EventHandler(OnMonitoringStateChanged);
        }

        /// <summary>
        /// Only the monitor's name change is tied to the monitor itself. Its visibility and running
        /// state are subscribed through its owner: the configuration, hardware, controller or
        /// filter.
        /// </summary>
        private void RegisterMonitorEvents(IBnMonitor monitor)
        {
            (monitor as IMonitorInternal).MonitorNameChanged +=
                new MonitorNameChangedEventHandler(OnMonitorNameChanged); 
        }

        private void UnRegisterMonitorEvents(IBnMonitor monitor)
        {
            (monitor as IMonitorInternal).MonitorNameChanged -=
                new MonitorNameChangedEventHandler(OnMonitorNameChanged);
        }

        /// <summary>
        /// Only dynamic messages are watched, for activation and ID changes; static message nodes
        /// get no subscriptions.
        /// </summary>
        private void RegisterMessageEvents(IBnMessage iBnMessage)
        {
            if (iBnMessage.MessageType == MessageType.Dynamic)
            {
                (iBnMessage as IMessageInternal).ActivateStatusChanged += new EventHandler(OnDynamicMsgActivateStatusChanged);
                (iBnMessage as IMessageInternal).IDChanged += new EventHandler(OnMessageNameChanged);
            }
        }

        /// <summary>
        /// MessageType is tested again, so a message must keep the same type between register and
        /// unregister to be unsubscribed.
        /// </summary>
        private void UnRegisterMessageEvents(IBnMessage iBnMessage)
        {
            if (iBnMessage.MessageType == MessageType.Dynamic)
            {
                (iBnMessage as IMessageInternal).ActivateStatusChanged -= new EventHandler(OnDynamicMsgActivateStatusChanged);
                (iBnMessage as IMessageInternal).IDChanged -= new EventHandler(OnMessageNameChanged);
            }
        }

        /// <summary>
        /// Variant matrices also report name and fixed-connection changes; both rebuild the node
        /// text in OnUserCommunicationMatrixTextChanged.
        /// </summary>
        private void RegisterCommunicationMatrixEvents(IBnCommunicationMatrix iBnMatrix)
        {
            (iBnMatrix as ICommunicationMatrixInternal).ActiveStatusChangedEvent += new EventHandler(OnActiveStatusChangedEvent);
            if (iBnMatrix.DataBaseType == DataBaseType.Variant)
            {
                (iBnMatrix as ICommunicationMatrixInternal).UserCommunicationMatrixNameChangedEvent += new EventHandler(OnUserCommunicationMatrixTextChanged);
                (iBnMatrix as ICommunicationMatrixInternal).UserCommunicationMatrixFixConnectionChanged += new EventHandler(OnUserCommunicationMatrixTextChanged);
            }
            // Dynamic messages are watched here whether or not they have a node, so configuration
            // and activation changes reach the virtual handlers.
            foreach (object obj in iBnMatrix.BusMessages)
            {
                if ((obj as IBnMessage).MessageType == MessageType.Dynamic)
                {
                    (obj as IMessageInternal).MessageConfiguredChangedEvent += new EventHandler(OnMessageConfiguredChangedEvent);
                    (obj as IMessageInternal).ActivateStatusChanged +=new EventHandler(OnDynamicMsgActivateStatusChanged);
                }
            }
        }

        private void UnRegisterCommunicationMatrixEvents(IBnCommunicationMatrix iBnMatrix)
        {
            (iBnMatrix as ICommunicationMatrixInternal).ActiveStatusChangedEvent -= new EventHandler(OnActiveStatusChangedEvent);
            if (iBnMatrix.DataBaseType == DataBaseType.Variant)
            {
                (iBnMatrix as ICommunicationMatrixInternal).UserCommunicationMatrixNameChangedEvent -= new EventHandler(OnUserCommunicationMatrixTextChanged);
                (iBnMatrix as ICommunicationMatrixInternal).UserCommunicationMatrixFixConnectionChanged -= new EventHandler(OnUserCommunicationMatrixTextChanged);
            }
            foreach (object obj in iBnMatrix.BusMessages)
            {
                if ((obj as IBnMessage).MessageType == MessageType.Dynamic)
                {
                    (obj as IMessageInternal).MessageConfiguredChangedEvent -= new EventHandler(OnMessageConfiguredChangedEvent);
                    (obj as IMessageInternal).ActivateStatusChanged -= new EventHandler(OnDynamicMsgActivateStatusChanged);
                }
            }
        }

        /// <summary>
        /// A controller node watches its filter, logger, replay and matrix collections, its
        /// monitor's visibility and running state, and its visualisation filter setting. The child
        /// nodes that depend on the controller are kept current from here.
        /// </summary>
        private void RegisterControllerEvents(IBnController iBnController)
        {
            (iBnController.MonitoringFilters as IMonitoringFiltersInternal).FilterAddedEvent +=
                new FilterAdded(OnFilterAddedEvent);
            (iBnController.MonitoringFilters as IMonitoringFiltersInternal).FilterRemovedEvent +=
               new FilterRemoved(OnFilterRemovedEvent);
            (iBnController.Monitor as IMonitorInternal).MonitoringViewVisibleChangedEvent +=
                new MonitoringViewVisibleChanged(OnMonitoringViewVisibleChangedEvent);
            (iBnController as IControllerInternal).VisualisationFilterSettingChanged +=
                new EventHandler(OnVisulationFilterSettingChanged);
            (iBnController.Loggings as ILoggingsInternal).LoggerAddedEvent +=
               new LoggerAdded(OnLoggerAddedEvent);
            (iBnController.Loggings as ILoggingsInternal).LoggerRemovedEvent +=
                new LoggerRemoved(OnLoggerRemovedEvent);
            (iBnController.Replays as IReplaysInternal).ReplayAddedEvent += new ReplayAdded(OnReplayAddedEvent);
            (iBnController.Replays as IReplaysInternal).ReplayRemovedEvent += new ReplayRemoved(OnReplayRemovedEvent);
            (iBnController.CommunicationMatrices as ICommunicationMatricesInternal).MatrixAddedEvent += new MatrixAdded(OnMatrixAddedEvent);
            (iBnController.CommunicationMatrices as ICommunicationMatricesInternal).MatrixRemovedEvent += new MatrixRemoved(OnMatrixRemovedEvent);
            (iBnController.Monitor as IMonitorInternal).MonitoringStateChangedEvent += new EventHandler(OnMonitoringStateChanged);
        }

        /// <summary>
        /// Sender must be the monitor; its node gets RunningMonitor or NotRunningMonitor according
        /// to IsMonitoring. A monitor without a node, such as one whose view is hidden, changes
        /// nothing.
        /// </summary>
        private void OnMonitoringStateChanged(object sender, EventArgs e)
        {
            if (!this.TreeView.InvokeRequired)
            {
                TreeNode node = GetTreeNode(sender);
                IBnMonitor monitor = sender as IBnMonitor;
                if (monitor != null && node != null)
                {
                    string monitoringIconName = monitor.IsMonitoring ? RunningMonitor : NotRunningMonitor;
                    node.ImageIndex = node.SelectedImageIndex = GetNodeImageIndex(monitoringIconName);
                }
            }
            else
            {
                EventHandler handler = new EventHandler(OnMonitoringStateChanged);
                this.TreeView.Invoke(handler, sender, e);
            }
        }
        
        /// <summary>
        /// Mirrors RegisterControllerEvents handler for handler, so both must be edited together.
        /// </summary>
        private void UnRegisterControllerEvents(IBnController iBnController)
        {
            (iBnController.MonitoringFilters as IMonitoringFiltersInternal).FilterAddedEvent -=
               new FilterAdded(OnFilterAddedEvent);
            (iBnController.MonitoringFilters as IMonitoringFiltersInternal).FilterRemovedEvent -=
                new FilterRemoved(OnFilterRemovedEvent);
            (iBnController.Monitor as IMonitorInternal).MonitoringViewVisibleChangedEvent -=
                new MonitoringViewVisibleChanged(OnMonitoringViewVisibleChangedEvent);
            (iBnController as IControllerInternal).VisualisationFilterSettingChanged -=
                new EventHandler(OnVisulationFilterSettingChanged);
            (iBnController.Loggings as ILoggingsInternal).LoggerAddedEvent -=
                new LoggerAdded(OnLoggerAddedEvent);
            (iBnController.Loggings as ILoggingsInternal).LoggerRemovedEvent -=
                new LoggerRemoved(OnLoggerRemovedEvent);
            (iBnController.Replays as IReplaysInternal).ReplayAddedEvent -= new ReplayAdded(OnReplayAddedEvent);
            (iBnController.Replays as IReplaysInternal).ReplayRemovedEvent -= new ReplayRemoved(OnReplayRemovedEvent);
            (iBnController.CommunicationMatrices as ICommunicationMatricesInternal).MatrixAddedEvent -= new MatrixAdded(OnMatrixAddedEvent);
            (iBnController.CommunicationMatrices as ICommunicationMatricesInternal).MatrixRemovedEvent -= new MatrixRemoved(OnMatrixRemovedEvent);
            (iBnController.Monitor as IMonitorInternal).MonitoringStateChangedEvent -= new EventHandler(OnMonitoringStateChanged);
        }

        /// <summary>
        /// The same set as for a controller, minus replays, matrices and the visualisation setting.
        /// </summary>
        private void RegisterHardwareEvents(IBnHardware iBnHardware)
        {
            (iBnHardware.MonitoringFilters as IMonitoringFiltersInternal).FilterAddedEvent +=
                new FilterAdded(OnFilterAddedEvent);
            (iBnHardware.MonitoringFilters as IMonitoringFiltersInternal).FilterRemovedEvent +=
               new FilterRemoved(OnFilterRemovedEvent);
            (iBnHardware.Monitor as IMonitorInternal).MonitoringViewVisibleChangedEvent +=
                new MonitoringViewVisibleChanged(OnMonitoringViewVisibleChangedEvent);

            (iBnHardware.Loggings as ILoggingsInternal).LoggerAddedEvent +=
                new LoggerAdded(OnLoggerAddedEvent);
            (iBnHardware.Loggings as ILoggingsInternal).LoggerRemovedEvent +=
                new LoggerRemoved(OnLoggerRemovedEvent);
            (iBnHardware.Monitor as IMonitorInternal).MonitoringStateChangedEvent += new EventHandler(OnMonitoringStateChanged);
        }
        private void UnRegisterHardwareEvents(IBnHardware iBnHardware)
        {
            (iBnHardware.MonitoringFilters as IMonitoringFiltersInternal).FilterAddedEvent -=
                new FilterAdded(OnFilterAddedEvent);
            (iBnHardware.MonitoringFilters as IMonitoringFiltersInternal).FilterRemovedEvent -=
               new FilterRemoved(OnFilterRemovedEvent);
            (iBnHardware.Monitor as IMonitorInternal).MonitoringViewVisibleChangedEvent -=
                new MonitoringViewVisibleChanged(OnMonitoringViewVisibleChangedEvent);

            (iBnHardware.Loggings as ILoggingsInternal).LoggerAddedEvent -=
                new LoggerAdded(OnLoggerAddedEvent);
            (iBnHardware.Loggings as ILoggingsInternal).LoggerRemovedEvent -=
               new LoggerRemoved(OnLoggerRemovedEvent);
            (iBnHardware.Monitor as IMonitorInternal).MonitoringStateChangedEvent -= new EventHandler(OnMonitoringStateChanged);
        }

        /// <summary>
        /// A configuration can hold several monitors, and each is subscribed for visibility and
        /// running state. Filters and loggers are watched through their collections.
        /// </summary>
        private void RegisterConfigurationEvents(IBnBusConfiguration iBnBusConfiguration)
        {
            (iBnBusConfiguration.MonitoringFilters as IMonitoringFiltersInternal).FilterAddedEvent +=
                new FilterAdded(OnFilterAddedEvent);
            (iBnBusConfiguration.MonitoringFilters as IMonitoringFiltersInternal).FilterRemovedEvent +=
               new FilterRemoved(OnFilterRemovedEvent);
            (iBnBusConfiguration.Loggings as ILoggingsInternal).LoggerAddedEvent +=
               new LoggerAdded(OnLoggerAddedEvent);
            (iBnBusConfiguration.Loggings as ILoggingsInternal).LoggerRemovedEvent +=
                new LoggerRemoved(OnLoggerRemovedEvent);
            foreach (IBnMonitor iBnMonitor in iBnBusConfiguration.Monitors)
            {
                (iBnMonitor as IMonitorInternal).MonitoringViewVisibleChangedEvent +=
                    new MonitoringViewVisibleChanged(OnMonitoringViewVisibleChangedEvent);
                (iBnMonitor as IMonitorInternal).MonitoringStateChangedEvent += new EventHandler(OnMonitoringStateChanged);
            }
        }

        private void UnRegisterConfigurationEvents(IBnBusConfiguration iBnBusConfiguration)
        {
            (iBnBusConfiguration.MonitoringFilters as IMonitoringFiltersInternal).FilterAddedEvent -=
                new FilterAdded(OnFilterAddedEvent);
            (iBnBusConfiguration.MonitoringFilters as IMonitoringFiltersInternal).FilterRemovedEvent -=
               new FilterRemoved(OnFilterRemovedEvent);
            (iBnBusConfiguration.Loggings as ILoggingsInternal).LoggerAddedEvent -=
               new LoggerAdded(OnLoggerAddedEvent);
            (iBnBusConfiguration.Loggings as ILoggingsInternal).LoggerRemovedEvent -=
                new LoggerRemoved(OnLoggerRemovedEvent);
            // Monitors must enumerate the same objects as at registration for all of them to be
            // unsubscribed.
            foreach (IBnMonitor iBnMonitor in iBnBusConfiguration.Monitors)
            {
                (iBnMonitor as IMonitorInternal).MonitoringViewVisibleChangedEvent -=
                    new MonitoringViewVisibleChanged(OnMonitoringViewVisibleChangedEvent);
                (iBnMonitor as IMonitorInternal).MonitoringStateChangedEvent -= new EventHandler(OnMonitoringStateChanged);
            }
        }
        #endregion

        /// <summary>
        /// Empty in this class; a derived builder can override it to react to a dynamic message's
        /// activation.
        /// </summary>
        protected virtual void OnDynamicMsgActivateStatusChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Active dynamic CAN messages get the activated dynamic icon for their direction; every
        /// other message gets the plain direction icon.
        /// </summary>
        protected string  GetMessageIconName(IBnMessage thisMessage)
        {
            string messageIconName;
            if (thisMessage is IBnCANMessage && (thisMessage as IBnCANMessage).Active &&
                thisMessage.MessageType == MessageType.Dynamic)
            {
                messageIconName = GetDynMsgActiveIconName(thisMessage);
            }
            else
            {
                messageIconName = GetMessageIconName(thisMessage.Direction);
            }
            return messageIconName;
        }

        /// <summary>
        /// Empty in this class; the hook for a dynamic message's ID change.
        /// </summary>
        protected virtual void OnMessageNameChanged(object sender, EventArgs e)
        {
        }

        #region Private Methods

        /// <summary>
        /// Gets the last index.
        /// This function will return last index of monitoring filters and monitors in a tree.
        /// </summary>
        /// <param name="parentNode">The parent node.</param>
        /// <param name="newItem">The item to be added.</param>
        /// <returns>
        /// Returns the index for a node to be added.
        /// </returns>
        private int GetLastIndex(TreeNode parentNode, object newItem)
        {
            // Finds an insert position that keeps children grouped by kind: monitors first, then
            // loggers, then replays, then filters, then everything else. Types are compared
            // exactly with GetType, so a subclass of Monitor is not counted as Monitor. Every
            // child must have a Tag, because the comparison dereferences it.
            int lastIndex = 0;
            // Counts children of other types that appear before the first child of the new item's
            // type; they shift where that group starts.
            int noOfLoggingNodes = 0;
            bool isConfigureObjectAdded = false;
            // the following variables are used to calculate the filters and monitors having logging..
            int noOfLoggingNodesWithMonitor = 0;
            int noOfLoggingNodesWithLogging = 0;
            int noOfLoggingNodesWithFilter = 0;
            int noOfLoggingNodesWithReplay = 0;

            if (parentNode != null && parentNode.Nodes != null)
            {
                foreach (TreeNode node in parentNode.Nodes)
                {
                    if (node.Tag.GetType() == typeof(Monitor))
                    {
                        noOfLoggingNodesWithMonitor = noOfLoggingNodesWithMonitor + 1;
                    }
                    else if (node.Tag.GetType() == typeof(MonitoringFilter))
                    {
                        noOfLoggingNodesWithFilter = noOfLoggingNodesWithFilter + 1;
                    }
                    else if (node.Tag.GetType() == typeof(Logging))
                    {
                        noOfLoggingNodesWithLogging = noOfLoggingNodesWithLogging + 1;
                    }
                    else if ((node.Tag.GetType() == typeof(Replay)))
                    {
                        noOfLoggingNodesWithReplay = noOfLoggingNodesWithReplay + 1;
                    }
                    
                    // Counts children of the same type as the new item; this equals the group's
                    // length only if those children are contiguous.
                    if (node.Tag.GetType() == newItem.GetType())
                    {
                        isConfigureObjectAdded = true;
                        lastIndex++;
                    }
                    else
                    {
                        // increment the index foe adding only when there are no monitor or filter node before.
                        if (!isConfigureObjectAdded)
                        {
                            noOfLoggingNodes++;
                        }
                    }
                }
            }
            // An existing group means the new node goes right after it. Example: children Monitor,
            // Filter, Filter plus a new Filter gives one node before the group and two filters, so
            // index 3.
            if (isConfigureObjectAdded)
            {
                return (lastIndex + noOfLoggingNodes);
            }
            else
            {
                // if there are no filter, monitors, and logging then return zero
                if ((noOfLoggingNodesWithMonitor + noOfLoggingNodesWithLogging +
                    noOfLoggingNodesWithFilter + noOfLoggingNodesWithReplay) == 0)
                {
                    // With no monitor, logger, replay or filter children, the node is inserted at
                    // 0; lastIndex is still 0 here.
                    return lastIndex;
                }

                // else add the logging nodes.
                if ((newItem.GetType() == typeof(Monitor)) || (newItem.GetType() == typeof(Logging)))
                {
                    // The first logger goes after all monitors, and a Monitor item lands there
                    // too. Example: two monitors and a filter, plus a new logger, gives index 2.
                    lastIndex = lastIndex + noOfLoggingNodesWithMonitor;
                }
                else if (newItem.GetType() == typeof(Replay))
                {
                    // The first replay goes after the monitors and loggers.
                    lastIndex = noOfLoggingNodesWithMonitor + noOfLoggingNodesWithLogging;
                }
                else if (newItem.GetType() == typeof(MonitoringFilter))
                {
                    // The first filter goes after the monitors, loggers and replays. Example: one
                    // of each gives index 3.
                    lastIndex = noOfLoggingNodesWithMonitor + noOfLoggingNodesWithLogging + noOfLoggingNodesWithReplay;
                }
                // Any other type without an existing group gets 0.
                return lastIndex;
            }

        }
        /// <summary>
        /// Empty in this class; the hook for a dynamic message's configured flag changing.
        /// </summary>
        protected virtual void OnMessageConfiguredChangedEvent(object sender, EventArgs e)
        {
            return;
        }
        
        /// <summary>
        /// Gets the name of the gateway.
        /// </summary>
        /// <param name="iBnGateway">The i bn gateway.</param>
        /// <returns></returns>
        private string GetGatewayName(IBnGateway iBnGateway)
        {
            // Controller gateways name their two controllers, other gateways their two
            // communication matrices. Any exception from these property chains propagates to the
            // caller; in BuildGateWayNode it is caught and reported.
            string gatewayName = string.Empty;

            if (GetGateWayType(iBnGateway) == GatewayType.Controller_Gateway)
            {
                gatewayName = iBnGateway.Name + "[" + iBnGateway.GWController1.Controller.Name + "-" +
                                iBnGateway.GWController2.Controller.Name + "]";
            }
            else
            {
                gatewayName = iBnGateway.Name + "[" + iBnGateway.GWController1.GWCommunicationMatrix.CommunicationMatrix.Name + "-" +
                                iBnGateway.GWController2.GWCommunicationMatrix.CommunicationMatrix.Name + "]";
            }
            return gatewayName;
        }

        /// <summary>
        /// Creates the node.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="iconName">Name of the icon.</param>
        /// <param name="parentNode">The parent node.</param>
        /// <returns></returns>
        protected virtual TreeNode CreateNode(string name, string iconName, TreeNode parentNode)
        {
            // Creates a plain node with no Tag and no subscriptions, appended when a parent is
            // given. GetTreeNode cannot find such a node by model object. Because GetLastIndex
            // reads every sibling's Tag type, such a node must not share a parent with nodes
            // inserted through it.
            TreeNode treeViewNode = new TreeNode();
            treeViewNode.Name = name;
            treeViewNode.Text = name;
            treeViewNode.ImageIndex = treeViewNode.SelectedImageIndex = GetNodeImageIndex(iconName);
            if (parentNode != null)
            {
                parentNode.Nodes.Add(treeViewNode);
            }
            return treeViewNode;
        }


        /// <summary>
        /// Gets the index of the node image.
        /// </summary>
        /// <param name="iconName">Name of the icon.</param>
        /// <returns></returns>
        protected virtual short GetNodeImageIndex(string iconName)
        {
            // Images load lazily: the first request for a key adds the resource image of the same
            // name, and later requests reuse it. TreeView.ImageList must already be set.
            if (TreeView.ImageList.Images.ContainsKey(iconName) == false)
            {
                object resourceObject = Resource.ResourceManager.GetObject(iconName);
                
                TreeView.ImageList.Images.Add(iconName, (Image)resourceObject);
            }
            // After the add above the key is present, so IndexOfKey does not return -1; the index
            // is narrowed to short.
            return (Convert.ToInt16(TreeView.ImageList.Images.IndexOfKey(iconName)));
        }

        /// <summary>
        /// Gets the name of the message Icon.
        /// </summary>
        /// <param name="direction">The direction.</param>
        /// <returns></returns>
        protected virtual string GetMessageIconName(Direction direction)
        {
            string messageIconName = string.Empty;
            // RX, TX and RXTX map to their own icons; any other value falls back to the root icon.
            switch (direction)
            {
                case Direction.RX:                    
                    messageIconName = RXMessage;
                    break;
                case Direction.TX:
                    messageIconName = TXMessage;
                    break;
                case Direction.RXTX:
                    messageIconName = RXTXMessage;
                    break;
                default:
                    messageIconName = RootNode;
                    break;
            }
            return messageIconName;
        }

        /// <summary>
        /// Gets the tree node.
        /// </summary>
        /// <param name="tagToSeach">The tag to seach.</param>
        /// <returns></returns>
        protected virtual TreeNode GetTreeNode(object tagToSeach)
        {
            TreeNode requiredNode = null;
            // The selected node is checked first, then every root is searched depth-first. The
            // match is by reference, and the first match in pre-order wins. A null tag matches the
            // first node whose Tag is null, such as one made by CreateNode.
            if (TreeView.SelectedNode != null && TreeView.SelectedNode.Tag == tagToSeach)
            {
                requiredNode = TreeView.SelectedNode;
            }
            else
            {
                foreach (TreeNode node in TreeView.Nodes)
                {
                    requiredNode = SearchInChildNodes(node, tagToSeach);
                    if (requiredNode != null)
                    {
                        break;
                    }                    
                }
            }
            return requiredNode;
        }

        /// <summary>
        /// Searches only the descendants of fromNode, not fromNode itself;
        /// OnVisulationFilterSettingChanged uses this to find a matrix under a single controller.
        /// </summary>
        protected TreeNode GetTreeNode(TreeNode fromNode, object tag)
        {
            TreeNode requiredNode = null;
            foreach (TreeNode childNode in fromNode.Nodes)
            {
                requiredNode = SearchInChildNodes(childNode, tag);
                if (requiredNode != null)
                {
                    break;
                }
            }
            return requiredNode;
        }

        /// <summary>
        /// Search the tree node in the child nodes.
        /// </summary>
        /// <param name="startNode">The start node.</param>
        /// <param name="tagToSerach">The tag to serach.</param>
        private TreeNode SearchInChildNodes(TreeNode startNode, object tagToSerach)
        {
            // Pre-order walk: tests this node, then recurses into each child through FirstNode and
            // NextNode until one matches. The recursion depth equals the tree depth.
            TreeNode requiredNode = null;
            if (startNode.Tag != tagToSerach)
            {
                startNode = startNode.FirstNode;
                while (startNode != null && requiredNode == null)
                {
                    requiredNode = SearchInChildNodes(startNode, tagToSerach);
                    if (requiredNode == null)
                    {
                        startNode = startNode.NextNode;
                    }
                }
            }
            else
            {
                requiredNode = startNode;
            }
            return requiredNode;
        }

        /// <summary>
        /// Builds the tree internally.
        /// </summary>
        /// <param name="busConfiguration">The bus configuration.</param>
        protected virtual TreeNode BuildTreeInternal(IBnBusConfiguration busConfiguration)
        {
            // The root is created without a parent and added to TreeView.Nodes right away. This
            // must happen before the logger and monitor steps, which find their parents by
            // searching the tree.
            TreeNode systemNode = CreateExtendedNode(RootNode, null, busConfiguration, NodeAddType.Add);
            // With the base CreateExtendedNode the node is newly made, so Contains is false and
            // the node is added.
            if ((TreeView.Nodes.Contains(systemNode)) == false)
            {
                TreeView.Nodes.Add(systemNode);
            }
            // Configuration filters are appended first, then configuration loggers and monitors
            // are inserted under their parents' nodes, and then processors are appended.
            BuildConfigurationFilterNodes(busConfiguration, systemNode);
            BuildLoggerNodes(busConfiguration.Loggings);
            foreach (IBnMonitor busMonitor in busConfiguration.Monitors)
            {
                BuildMonitorNode(busMonitor);
            }
            // The master processor is built before the slaves, so it comes first among the
            // processor nodes.
            if (busConfiguration.MasterProcessor != null)
            {
                BuildProcessorNode(busConfiguration.MasterProcessor, systemNode);
            }
            if (busConfiguration.SlaveProcessors != null)
            {
                foreach (IBnProcessor slaveProcessor in busConfiguration.SlaveProcessors)
                {
                    BuildProcessorNode(slaveProcessor, systemNode);
                }
            }
            return systemNode;
        }

        protected virtual void BuildProcessorNode(IBnProcessor processor, TreeNode processorSystemNode)
        {
            // Each processor hangs off the root node; its CAN hardware is built before its LIN
            // hardware.
            TreeNode processorNode = CreateExtendedNode(Processor, processorSystemNode, processor, NodeAddType.Add);
            if (processor.CANHardware != null)
            {
                BuildCANNode(processor, processorNode);
            }
            if (processor.LINHardware != null)
            {
                BuildLINHardwareNode(processor, processorNode);
            }
            processorNode.Expand();
        }

        private void BuildLINHardwareNode(IBnProcessor processor, TreeNode processorNode)
        {
            IBnHardware linHardware = processor.LINHardware;
            // LIN hardware goes through the same steps as BuildCANNode: controllers, hardware
            // loggers, the hardware monitor, then filters.
            TreeNode linHWNode = CreateExtendedNode(RTLINHW, processorNode, linHardware, NodeAddType.Add);
            BuildControllerNodes(linHardware, linHWNode);
            BuildLoggerNodes(linHardware.Loggings);
            BuildMonitorNode(linHardware.Monitor);
            BuildHardwareFilterNode(linHardware.MonitoringFilters, linHWNode);
            linHWNode.Expand();
        }

        /// <summary>
        /// CANHardware is checked again here, so a direct call for a processor without CAN hardware
        /// adds nothing.
        /// </summary>
        protected virtual void BuildCANNode(IBnProcessor processor, TreeNode parentNode)
        {
            if (processor.CANHardware != null)
            {
                IBnHardware canHardware = processor.CANHardware;
                TreeNode rtcanHWNode = CreateExtendedNode(RTCANHW, parentNode, canHardware, NodeAddType.Add);
                BuildControllerNodes(canHardware, rtcanHWNode);

                BuildLoggerNodes(canHardware.Loggings);
                BuildMonitorNode(canHardware.Monitor);
                // Filters come last and use Insert, so they land after the monitor and loggers
                // just added. Example: with children Monitor, Logging, Controller, the first
                // filter goes to index 2 and the next one right after it.
                BuildHardwareFilterNode(canHardware.MonitoringFilters, rtcanHWNode);
                rtcanHWNode.Expand();
            }
        }

        /// <summary>
        /// Hardware filters are inserted through GetLastIndex, whereas configuration and controller
        /// filters are appended.
        /// </summary>
        private void BuildHardwareFilterNode(IBnMonitoringFilters monitoringFilters, TreeNode parentNode)
        {
            if (monitoringFilters != null)
            {
                foreach (IBnMonitoringFilter filter in monitoringFilters)
                {
                    CreateExtendedNode(FilterDeactive, parentNode, filter, NodeAddType.Insert);
                   
                    // Each filter's own loggers and monitor follow, placed under whatever node is
                    // tagged with their Parent.
                    BuildLoggerNodes(filter.Loggings);
                    BuildMonitorNode(filter.Monitor);
                }
            }
        }

        /// <summary>
        /// Controllers are read by index, and the steps for each run in an order the later ones
        /// rely on: filters and matrices are appended, then loggers, the monitor and replays are
        /// inserted. Example, with each Parent being the controller, one filter F and one matrix M:
        /// the logger goes to 0, the monitor to 0, and the replay after both, giving Monitor,
        /// Logger, Replay, F, M.
        /// </summary>
        protected virtual void BuildControllerNodes(IBnHardware busHardware, TreeNode parentNode)
        {
            if (busHardware != null && busHardware.Controllers != null)
            {
                int controllerCount = busHardware.Controllers.Count;
                for (int index = 0; index < controllerCount; index++)
                {
                    IBnController controller = busHardware.Controllers.Item(index);
                    TreeNode controllerNode = CreateExtendedNode(Controller, parentNode,
                        controller, NodeAddType.Add);

                    BuildControllerFilterNodes(controller, controllerNode);
                    BuildControllerCommunicationMatrixNodes(controller, controllerNode);                    

                    BuildLoggerNodes(controller.Loggings);
                    BuildMonitorNode(controller.Monitor);
                    BuildReplayNodes(controller.Replays);
                    controllerNode.Expand();
                }
            }
        }                

        /// <summary>
        /// Controller filters are appended in collection order, each followed by its loggers and
        /// monitor.
        /// </summary>
        protected virtual void BuildControllerFilterNodes(IBnController controller, TreeNode parentNode)
        {
            if (controller.MonitoringFilters != null)
            {
                int filtersCount = controller.MonitoringFilters.Count;
                for (int filtersIndex = 0; filtersIndex < filtersCount; filtersIndex++)
                {
                    IBnMonitoringFilter filter = controller.MonitoringFilters.Item(filtersIndex);
                    CreateExtendedNode(FilterDeactive, parentNode, filter, NodeAddType.Add);

                    BuildLoggerNodes(filter.Loggings);
                    BuildMonitorNode(filter.Monitor);
                }
            }
        }

        /// <summary>
        /// The same pattern at configuration level; the root is already in the tree, so each
        /// filter's loggers and monitor can find their parent.
        /// </summary>
        protected virtual void BuildConfigurationFilterNodes(IBnBusConfiguration configuration, TreeNode parentNode)
        {
            if (configuration.MonitoringFilters != null)
            {
                int filtersCount = configuration.MonitoringFilters.Count;
                for (int filtersIndex = 0; filtersIndex < filtersCount; filtersIndex++)
                {
                    IBnMonitoringFilter filter = configuration.MonitoringFilters.Item(filtersIndex);
                    CreateExtendedNode(FilterDeactive, parentNode, filter, NodeAddType.Add);

                    BuildLoggerNodes(filter.Loggings);
                    BuildMonitorNode(filter.Monitor);
                }
            }
        }

        private void BuildReplayNodes(IBnReplays thisReplays)
        {
            foreach (IBnReplay replay in thisReplays)
            {
                // The parent is looked up by Tag rather than passed in, so the replay's Parent
                // must already have a node; replays without one are skipped.
                TreeNode replayParentNode = GetTreeNode(replay.Parent);
                if (replayParentNode != null && replay != null)
                {
                    // An active replay uses the ActiveReplay icon, as in the added and active-state
                    // handlers.
                    string replayIconName = replay.Active ? ActiveReplay : InActiveReplay;
                    CreateExtendedNode(replayIconName, replayParentNode, replay, NodeAddType.Insert);
                    replayParentNode.Expand();
                }
            }
        }

        protected virtual void BuildMonitorNode(IBnMonitor thisMonitor)
        {
            if (thisMonitor != null)
            {
                // Monitors are shown only when ViewVisible; a hidden monitor gets its node later
                // through OnMonitoringViewVisibleChangedEvent. A new node starts with
                // NotRunningMonitor whatever IsMonitoring says.
                TreeNode monitorParentNode = GetTreeNode(thisMonitor.Parent);
                if (thisMonitor.ViewVisible && monitorParentNode != null)
                {
                    CreateExtendedNode(NotRunningMonitor, monitorParentNode, thisMonitor, NodeAddType.Insert);
                    monitorParentNode.Expand();
                }
            }            
        }

        protected virtual void BuildLoggerNodes(IBnLoggings thisLoggings)
        {
            if (thisLoggings != null)
            {
                foreach(IBnLogging logger in thisLoggings)
                {
                    // A logger whose Parent has no node is skipped.
                    TreeNode loggerParentNode = GetTreeNode(logger.Parent);
                    if (loggerParentNode != null && logger != null)
                    {
                        // The initial icon reflects IsLoggingRunning, whereas OnLoggerAddedEvent
                        // starts every new logger with the not-running icon.
                        string loggerIconName = logger.IsLoggingRunning ? RunningLogger : NotRunningLogger;
                        CreateExtendedNode(loggerIconName, loggerParentNode, logger, NodeAddType.Insert);
                        loggerParentNode.Expand();
                    }
                }
            }            
        }

        protected virtual void BuildControllerCommunicationMatrixNodes(IBnController controller, TreeNode controllerNode)
        {
            // Matrices are handled in collection order, so a variant matrix finds the node of its
            // corresponding standard matrix only if that matrix came earlier.
            int count = controller.CommunicationMatrices.Count;            
            for (int index = 0; index < count; index++)
            {
                IBnCommunicationMatrix communicationMatrix = controller.CommunicationMatrices.Item(index);
                string ddbiconname = communicationMatrix.Active ? ActivatedRTDB : DisabledRTDB;
                TreeNode ddbNode = null;
                // Standard matrices hang off the controller with RTDB icons.
                if (communicationMatrix.DataBaseType == DataBaseType.Standard)
                {
                    ddbNode = CreateExtendedNode(ddbiconname, controllerNode, communicationMatrix, NodeAddType.Add);
                }
                else
                {
                    // Variant matrices hang off the standard matrix that ConfigurationHelper
                    // matches to their VariationValue, with UDDB icons. If that matrix has no
                    // node, ddbNode stays null.
                    IBnCommunicationMatrix rtdb = ConfigurationHelper.GetCorrespondingRTDB(controller, communicationMatrix.VariationValue);
                    TreeNode rtdbNode = GetTreeNode(rtdb);
                    if (rtdbNode != null)
                    {
                        ddbiconname = communicationMatrix.Active ? ActivatedUDDB : DisabledUDDB;
                        ddbNode = CreateExtendedNode(ddbiconname, rtdbNode, communicationMatrix, NodeAddType.Add);
                    }
                }

                // Called even when ddbNode is null, so overrides of
                // BuildNodeUnderCommunicationMatrix must accept a null parent.
                BuildNodeUnderCommunicationMatrix(communicationMatrix, ddbNode, (controller  as IControllerInternal).VisualizationFilter);
                if (ddbNode != null)
                {
                    ddbNode.Expand();
                }
            }
        }

        /// <summary>
        /// Adds nothing in this class; it is the hook for the content under a matrix node and
        /// receives the filter the caller chose.
        /// </summary>
        protected virtual void BuildNodeUnderCommunicationMatrix(IBnCommunicationMatrix matrix, TreeNode parentNode,
            VisualizationFilter filter)
        {
        }

        /// <summary>
        /// Builds a message node with its signals only when the message's direction equals
        /// msgDirection exactly, so an RXTX message is not shown for an RX or TX request.
        /// </summary>
        private void BuildCaptureMessageNode(IBnMessage captureMessage, TreeNode databaseNode, Direction msgDirection)
        {
            if (captureMessage.Direction == msgDirection)
            {
                string messageIcon = GetMessageIconName(captureMessage.Direction);
                TreeNode captureMessageNode = CreateExtendedNode(messageIcon, databaseNode, captureMessage, NodeAddType.Add);
                BuildSignalNodes(captureMessage, captureMessageNode);
            }
        }
        
        protected virtual TreeNode BuildMessageNode(IBnMessage message, TreeNode parentNode, Direction visualizationDirection)
        {
            TreeNode messageNode = null;
            // RXTX shows every message; otherwise only messages with a matching direction are
            // shown. Returns null when the message is filtered out.
            if (visualizationDirection == Direction.RXTX || visualizationDirection == message.Direction)
            {
                string messageIcon = GetMessageIconName(message.Direction);
                if (message is IBnCANMessage && (message as IBnCANMessage).Active &&
                    message.MessageType == MessageType.Dynamic)
                {
                    messageIcon = GetDynMsgActiveIconName(message);
                }
                // Dynamic messages are inserted through GetLastIndex beside other nodes of their
                // type; static messages are appended.
                if (message.MessageType == MessageType.Dynamic)
                {                    
                    messageNode = CreateExtendedNode(messageIcon, parentNode, message, NodeAddType.Insert);
                }
                else
                {
                    messageNode = CreateExtendedNode(messageIcon, parentNode, message, NodeAddType.Add);
                }
                BuildSignalNodes(message, messageNode);
                // parentNode is dereferenced here, so it must not be null whenever the message
                // passes the filter.
                parentNode.Expand();
            }
            return messageNode;
        }

        /// <summary>
        /// Gets the name of the dyn msg active icon.
        /// </summary>
        /// <param name="bnMessage">The bn message.</param>
        /// <returns></returns>
        private string GetDynMsgActiveIconName(IBnMessage bnMessage)
        {
            string dynMessageIconName = string.Empty;
            // Directions other than RX, TX and RXTX give an empty icon name.
            if (bnMessage.Direction == Direction.RX)
            {
                dynMessageIconName = ActivatedDynamicRXMessage;
            }
            else if (bnMessage.Direction == Direction.TX)
            {
                dynMessageIconName = ActivatedDynamicTXMessage;
            }
            else if (bnMessage.Direction == Direction.RXTX)
            {
                dynMessageIconName = ActivatedDynamicTXRXMessage;
            }
            return dynMessageIconName;
        }

        protected virtual void BuildSignalNodes(IBnMessage message, TreeNode messageNode)
        {
            // Signals are appended in collection order. For CAN messages, the mode signal gets the
            // mode-manager icon, mode-dependent signals get their own icon and the rest get the
            // plain signal icon; non-CAN signals always get the plain icon.
            if (message.PhysicalSignals != null)
            {
                int count = message.PhysicalSignals.Count;
                for (int index = 0; index < count; index++)
                {
                    IBnPhysicalSignal phySignal = message.PhysicalSignals.Item(index) as IBnPhysicalSignal;
                    if (message is IBnCANMessage)
                    {
                        if (phySignal == (message as IBnCANMessage).ModeSignal)
                        {
                            CreateExtendedNode(ModeManagerSig, messageNode, phySignal, NodeAddType.Add);
                        }
                        else if ((phySignal as IBnCANPhysicalSignal).ModeDependent)
                        {
                            CreateExtendedNode(ModeDependentSig, messageNode, phySignal, NodeAddType.Add);
                        }
                        else
                        {
                            CreateExtendedNode(MsgSig, messageNode, phySignal, NodeAddType.Add);
                        }
                    }
                    else
                    {
                        CreateExtendedNode(MsgSig, messageNode, phySignal, NodeAddType.Add);
                    }                   
                }
            }
        }
       
        protected virtual void BuildGateWayNode(TreeNode parentNode, IBnBusConfiguration busConfiguration)
        {
            // A null or empty gateway collection adds nothing.
            if (busConfiguration.Gateways != null && busConfiguration.Gateways.Count > 0)
            {
                // The whole loop sits inside one try, so an exception on one gateway stops the
                // rest from being added. The exception is recorded through ErrorHandler rather
                // than thrown.
                try
                {
                    int count = busConfiguration.Gateways.Count;
                    for (int index = 0; index < count; index++)
                    {
                        IBnGateway gateWay = busConfiguration.Gateways.Item(index);
                        GatewayType gateWayType = GetGateWayType(gateWay);
                        // Controller gateways always get the operational icon; other types get it
                        // only while Active. For example, an inactive main-block gateway gets
                        // NonOperationalGateway.
                        string gateWayIcon = gateWayType == GatewayType.Controller_Gateway ? ActiveGateWay : DeactiveGateWay;
                        if ((gateWay as IGatewayInternal).Active)
                        {
                            gateWayIcon = ActiveGateWay;
                        }
                        CreateExtendedNode(gateWayIcon, parentNode, gateWay, NodeAddType.Add);
                    }
                }
                catch (Exception exp)
                {
                    ErrorHandler.SetStackTraceMessage(exp.Message + Environment.NewLine + exp.StackTrace);
                }
            }
        }

        /// <summary>
        /// Same as BuildHardwareFilterNode: filters are inserted, each followed by its loggers and
        /// monitor.
        /// </summary>
        private void BuildCANFilterNodes(IBnMonitoringFilters monitoringFilters, TreeNode parentNode)
        {
            if (monitoringFilters != null)
            {
                foreach (IBnMonitoringFilter filter in monitoringFilters)
                {
                    CreateExtendedNode(FilterDeactive, parentNode, filter, NodeAddType.Insert);
                    BuildLoggerNodes(filter.Loggings);
                    BuildMonitorNode(filter.Monitor);
                }
            }
        }
        private GatewayType GetGateWayType(IBnGateway gateWay)
        {
            // Starts as Invalid and stays Invalid when a controller side is missing or when any
            // access throws, because the catch swallows the exception.
            GatewayType gateWayType = GatewayType.Invalid;
            try
            {
                if (gateWay.GWController1 != null && gateWay.GWController2 != null)
                {
                    // If both sides have a matrix it is a main-block gateway, otherwise a
                    // controller gateway. GWCommunicationMatrix itself is dereferenced, so if it
                    // is null the access throws and Invalid is returned.
                    if (gateWay.GWController1.GWCommunicationMatrix.CommunicationMatrix != null &&
                        gateWay.GWController2.GWCommunicationMatrix.CommunicationMatrix != null)
                    {
                        gateWayType = GatewayType.MainBlock_Gateway;
                    }
                    else
                    {
                        gateWayType = GatewayType.Controller_Gateway;
                    }
                }
                else
                {
                    ErrorHandler.SetStackTraceMessage("Invalid Gateway found. Unable to load Gateway Block.");
                }
            }
            catch { }
            return gateWayType;
        }


        /// <summary>
        /// Chooses between ActiveReplay and InActiveReplay from Active, the same rule used when
        /// replay nodes are first built.
        /// </summary>
        private void OnReplayActiveStateChangedEvent(object sender, EventArgs e)
        {
            if (!this.TreeView.InvokeRequired)
            {
                TreeNode node = GetTreeNode(sender);
                IBnReplay replay = sender as IBnReplay;
                if (replay != null && node != null)
                {
                    string replayIconName = replay.Active? ActiveReplay : InActiveReplay;
                    node.ImageIndex = node.SelectedImageIndex = GetNodeImageIndex(replayIconName); 
                }
            }
            else
            {
                EventHandler handler = new EventHandler(OnReplayActiveStateChangedEvent);
                this.TreeView.Invoke(handler, sender, e);
            }
        }

        /// <summary>
        /// Master for DefaultTreeBuilder and any subclass of it, because the test uses is; Slave
        /// for every other builder.
        /// </summary>
        public NavigatorTreeType TreeType
        {
            get
            {
                if (this is DefaultTreeBuilder)
                {
                    return NavigatorTreeType.Master;
                }
                return NavigatorTreeType.Slave;
            }
        }

            #endregion

            #region SDIEvents

        /// <summary>
        /// Shows or hides a monitor's node as its view visibility changes. When visible, the node
        /// is created under the monitor's Parent node, which also subscribes to its name change;
        /// when hidden, that subscription is removed along with the node. Monitor nodes always have
        /// a parent node here, so node.Parent is present.
        /// </summary>
        private void OnMonitoringViewVisibleChangedEvent(object sender, MonitoringViewVisibleChangedEventAgrs e)
        {
            if (!this.TreeView.InvokeRequired)
            {
                IBnMonitor monitor = sender as IBnMonitor;
                if (monitor != null)
                {
                    if (e.ViewVisible)
                    {
                        TreeNode node = GetTreeNode(monitor.Parent);
                        if (node != null)
                        {
                            CreateExtendedNode(NotRunningMonitor, node, monitor, NodeAddType.Insert);                            
                            node.Expand();
                        }
                    }
                    else
                    {
                        TreeNode node = GetTreeNode(monitor);
                        if (node != null)
                        {
                            UnRegisterMonitorEvents(node.Tag as IBnMonitor);
                            node.Parent.Nodes.Remove(node);
                        }   
                    }
                }
            }
            else
            {
                // Off the UI thread the typed delegate is built again, so Invoke passes the
                // specific event-args type through.
                MonitoringViewVisibleChanged handler = new MonitoringViewVisibleChanged(OnMonitoringViewVisibleChangedEvent);
                this.TreeView.Invoke(handler, sender, e);
            }
        }

        private void OnReplayRemovedEvent(object sender, ReplayEventArgs e)
        {
            if (!this.TreeView.InvokeRequired)
            {
                // Only the replay's own subscriptions are removed before its node leaves the tree.
                TreeNode node = GetTreeNode(e.Replay);
                if (node != null)
                {
                    UnRegisterReplayEvents(e.Replay);
                    node.Parent.Nodes.Remove(node);
                }
            }
            else
            {
                ReplayRemoved handler = new ReplayRemoved(OnReplayRemovedEvent);
                this.TreeView.Invoke(handler, sender, e);
            }
        }

        private void OnReplayAddedEvent(object sender, ReplayEventArgs e)
        {
            if (!this.TreeView.InvokeRequired)
            {
                // A new replay is inserted after the parent's monitors and loggers, or after its
                // existing replays, with the icon for its Active state. A replay whose parent has
                // no node is ignored.
                TreeNode node = GetTreeNode(e.Replay.Parent);
                IBnReplay thisReplay = e.Replay;
                if (node != null && thisReplay != null)
                {
                    string replayIconName = thisReplay.Active ? ActiveReplay : InActiveReplay;
                    CreateExtendedNode(replayIconName, node, thisReplay, NodeAddType.Insert);
                }
            }
            else
            {
                ReplayAdded handler = new ReplayAdded(OnReplayAddedEvent);
                this.TreeView.Invoke(handler, sender, e);
            }
        }

        /// <summary>
        /// Empty: a logger's active-state change does not alter the tree.
        /// </summary>
        private void OnLoggerActiveStateChangedEvent(object sender, EventArgs e)
        {
           
        }

        private void OnLoggerRemovedEvent(object sender, LoggerEventArgs e)
        {
            if (!this.TreeView.InvokeRequired)
            {
                // Only the logger's own subscriptions are removed before its node is taken out of
                // its parent's children.
                TreeNode node = GetTreeNode(e.Logger);
                if (node != null)
                {
                    UnRegisterLoggerEvents(e.Logger);
                    node.Parent.Nodes.Remove(node);
                }
            }
            else
            {
                LoggerRemoved handler = new LoggerRemoved(OnLoggerRemovedEvent);
                this.TreeView.Invoke(handler, sender, e);
            }
        }

        private void OnLoggerAddedEvent(object sender, LoggerEventArgs e)
        {
            if (!this.TreeView.InvokeRequired)
            {
                IBnLogging iBnLogging = e.Logger;
                // New loggers always start with the not-running icon and are inserted after the
                // monitors or after existing loggers.
                TreeNode node = GetTreeNode(e.Logger.Parent);
                if (node != null && iBnLogging != null)
                {
                    CreateExtendedNode(NotRunningLogger, node, iBnLogging, NodeAddType.Insert);                    
                    node.Expand();
                }
            }
            else
            {
                LoggerAdded handler = new LoggerAdded(OnLoggerAddedEvent);
                this.TreeView.Invoke(handler, sender, e);
            }
        }

        /// <summary>
        /// Both Name and Text take the filter's new name; a filter without a node is ignored.
        /// </summary>
        protected virtual void OnFilterNameChanged(object sender, EventArgs e)
        {
            if (!this.TreeView.InvokeRequired)
            {                
                TreeNode node = GetTreeNode(sender);
                IBnMonitoringFilter filter = sender as IBnMonitoringFilter;
                if (node != null && filter!= null)
                {                    
                    node.Name = filter.Name;
                    node.Text = filter.Name;
                }
            }
            else
            {
                EventHandler handler = new EventHandler(OnFilterNameChanged);
                this.TreeView.Invoke(handler, sender, e);
            }
        }

        /// <summary>
        /// The sender is read through the internal logger interface, whose Name is used for both
        /// Name and Text.
        /// </summary>
        private void OnLoggerNameChanged(object sender, EventArgs e)
        {
            if (!this.TreeView.InvokeRequired)
            {
                TreeNode node = GetTreeNode(sender);
                ILoggingInternal thisLogger = sender as ILoggingInternal;
                if (node != null && thisLogger != null)
                {
                    node.Name = thisLogger.Name;
                    node.Text = thisLogger.Name;
                }
            }
            else
            {
                EventHandler handler = new EventHandler(OnLoggerNameChanged);
                this.TreeView.Invoke(handler, sender, e);
            }
        }

        /// <summary>
        /// Monitor renames arrive with their own event-args type, which this handler does not read.
        /// </summary>
        private void OnMonitorNameChanged(object sender, MonitorNameChangedEventArgs e)
        {
            if (!this.TreeView.InvokeRequired)
            {
                TreeNode node = GetTreeNode(sender);
                IBnMonitor thisMonitor = sender as IBnMonitor;
                if (node != null && thisMonitor != null)
                {
                    node.Name = thisMonitor.Name;
                    node.Text = thisMonitor.Name;
                }
            }
            else
            {
                MonitorNameChangedEventHandler handler = new MonitorNameChangedEventHandler(OnMonitorNameChanged);
                this.TreeView.Invoke(handler, sender, e);
            }
        }

        /// <summary>
        /// The operational icon is shown while Active, otherwise the non-operational icon, whatever
        /// the gateway type; this differs from the initial choice in BuildGateWayNode.
        /// </summary>
        private void OnGatewayActiveStateChanged(object sender, EventArgs e)
        {
            if (!this.TreeView.InvokeRequired)
            {
                TreeNode node = GetTreeNode(sender);
                IBnGateway gateway = sender as IBnGateway;
                if (gateway != null && node != null)
                {
                    string gatewayIconName = (gateway as IGatewayInternal).Active ? ActiveGateWay : DeactiveGateWay;
                    node.ImageIndex = node.SelectedImageIndex = GetNodeImageIndex(gatewayIconName);
                }
            }
            else
            {
                EventHandler handler = new EventHandler(OnGatewayActiveStateChanged);
                this.TreeView.Invoke(handler, sender, e);
            }
        }

        /// <summary>
        /// Works only from the selected node. If it is the filter, that node's icon is refreshed;
        /// if it is a controller or hardware node, every direct child filter node's icon is
        /// refreshed. This class sets FilterDeactive in both cases.
        /// </summary>
        protected virtual void OnActivateStatusChanged(object sender, EventArgs e)
        {
            if (!this.TreeView.InvokeRequired)
            {
                IBnMonitoringFilter filter = sender as IBnMonitoringFilter;
                TreeNode thisNode = TreeView.SelectedNode;
                // With no node selected there is nothing to refresh.
                if (thisNode == null)
                {
                    return;
                }
                if (filter == thisNode.Tag)
                {
                    thisNode.ImageIndex = thisNode.SelectedImageIndex = GetNodeImageIndex(FilterDeactive);
                }
                else
                {
                    if ((TreeView.SelectedNode.Tag is IBnController) || (TreeView.SelectedNode.Tag is IBnHardware))
                    {
                        thisNode = TreeView.SelectedNode.FirstNode;
                        for (; thisNode != null; thisNode = thisNode.NextNode)
                        {
                            IBnMonitoringFilter bnFilter = thisNode.Tag as IBnMonitoringFilter;
                            if (bnFilter != null)
                            {
                                thisNode.ImageIndex = thisNode.SelectedImageIndex = GetNodeImageIndex(FilterDeactive);
                            }
                        }
                    }
                }
            }
            else
            {
                EventHandler handler = new EventHandler(OnActivateStatusChanged);
                this.TreeView.Invoke(handler, sender, e);
            }
        }

        protected virtual void OnFilterAddedEvent(object sender, FilterEventArgs e)
        {
            if (!this.TreeView.InvokeRequired)
            {
                // The filter is inserted after the parent's monitors, loggers and replays, or
                // after its existing filters. Unlike the build pass, its own loggers and monitor
                // are not added here.
                IBnMonitoringFilter filter = e.MonitorFilter as IBnMonitoringFilter;
                TreeNode filterParentNode = GetTreeNode(filter.Parent);
                if (filterParentNode != null && filter != null)
                {
                    CreateExtendedNode(FilterDeactive, filterParentNode, filter, NodeAddType.Insert);
                }
            }
            else
            {
                FilterAdded handler = new FilterAdded(OnFilterAddedEvent);
                this.TreeView.Invoke(handler, sender, e);
            }
            
        }

        protected virtual void OnFilterRemovedEvent(object sender, FilterEventArgs e)
        {
            if (!this.TreeView.InvokeRequired)
            {
                // Unsubscribes the filter's own events, then removes the filter node together with
                // its subtree.
                TreeNode filterNode = GetTreeNode(e.MonitorFilter);
                if (filterNode != null)
                {
                    UnRegisterMonitorFilterEvents(e.MonitorFilter as IBnMonitoringFilter);
                    filterNode.Remove();
                }
            }
            else
            {
                FilterRemoved handler = new FilterRemoved(OnFilterRemovedEvent);
                this.TreeView.Invoke(handler, sender, e);
            }
        }

        protected virtual void OnVisulationFilterSettingChanged(object sender, EventArgs e)
        {
            if (!this.TreeView.InvokeRequired)
            {
                // Rebuilds the contents of the controller's matrices for its new visualisation
                // filter; a controller without a node is ignored.
                TreeNode controllerNode = GetTreeNode(sender);
                IBnController controller = sender as IBnController;
                if (controllerNode != null && controller != null)
                {
                    int count = controller.CommunicationMatrices.Count;
                    for (int index = 0; index < count; index++)
                    {
                        IBnCommunicationMatrix bnRTDB = controller.CommunicationMatrices.Item(index);
                        // Standard matrices are searched for only below this controller's node.
                        // Their child subscriptions are dropped, their children cleared and
                        // rebuilt through BuildNodeUnderCommunicationMatrix. Clearing also removes
                        // any variant nodes hanging off that standard matrix.
                        if (bnRTDB.DataBaseType == DataBaseType.Standard)
                        {
                            TreeNode rtdbNode = GetTreeNode(controllerNode,bnRTDB);
                            if (rtdbNode != null)
                            {
                                UnRegisterChildNodesEvents(rtdbNode);
                                rtdbNode.Nodes.Clear();
                                BuildNodeUnderCommunicationMatrix(bnRTDB, rtdbNode, (controller as IControllerInternal).VisualizationFilter);
                            }
                        }
                        else
                        {
                            // Variant matrices are re-created under their standard matrix by
                            // BuildUDDB. Because the Standard branch clears that node's children,
                            // a variant rebuilt before its standard matrix in collection order is
                            // cleared again.
                            BuildUDDB(bnRTDB, (controller as IControllerInternal).VisualizationFilter);
                        }
                    }
                }
            }
            else
            {
                EventHandler handler = new EventHandler(OnVisulationFilterSettingChanged);
                this.TreeView.Invoke(handler, sender, e);
            }
        }

        private void UnRegisterChildNodesEvents(TreeNode treeNode)
        {
            // Message nodes end the walk: their signal children were created without
            // subscriptions.
            if (!(treeNode.Tag is IBnMessage))
            {
                foreach (TreeNode child in treeNode.Nodes)
                {
                    // UnRegisterEvents recurses, so the whole subtree below treeNode is covered,
                    // but not treeNode itself.
                    UnRegisterEvents(child);                   
                }
            }
        }

        protected virtual void OnActiveStatusChangedEvent(object sender, EventArgs e)
        {
            if (!this.TreeView.InvokeRequired)
            {
                TreeNode node = GetTreeNode(sender);
                IBnCommunicationMatrix thisMatrix = sender as IBnCommunicationMatrix ;
                if (node != null && thisMatrix != null)
                {
                    string nodeIconName = string.Empty;                    
                    // Standard matrices use RTDB icons and variant ones UDDB icons; other database
                    // types leave the name empty.
                    if (thisMatrix.DataBaseType == DataBaseType.Standard)
                    {
                        nodeIconName = thisMatrix.Active ? ActivatedRTDB : DisabledRTDB;
                    }
                    if (thisMatrix.DataBaseType == DataBaseType.Variant)
                    {
                        nodeIconName = thisMatrix.Active ? ActivatedUDDB : DisabledUDDB;
                    }
                    node.ImageIndex = node.SelectedImageIndex = GetNodeImageIndex(nodeIconName);
                }
            }
            else
            {
                EventHandler handler = new EventHandler(OnActiveStatusChangedEvent);
                this.TreeView.Invoke(handler, sender, e);
            }
        }

        private void OnMatrixAddedEvent(object sender, MatrixEventArgs e)
        {
            if (!this.TreeView.InvokeRequired)
            {
                // The only lasting effect is subscribing a variant matrix to
                // VariationIndexChanged; no node is created here. The node appears when that event
                // fires and OnVariationIndexChanged calls BuildUDDB.
                IBnCommunicationMatrix udbMatrix = e.CommunicationMatrix;
                IBnController controller = udbMatrix.Parent as IBnController;
                
                IBnCommunicationMatrix rtdbMatrix = ConfigurationHelper.GetCorrespondingRTDB(controller, udbMatrix.VariationValue);
                GetTreeNode(rtdbMatrix);

                if (udbMatrix.DataBaseType == DataBaseType.Variant)
                {
                    (udbMatrix as ICommunicationMatrixInternal).VariationIndexChanged +=
                                        new VariationIndexChanged(OnVariationIndexChanged);
                }
            }
            else
            {
                MatrixAdded handler = new MatrixAdded(OnMatrixAddedEvent);
                this.TreeView.Invoke(handler, sender, e);
            }
        }

        private void OnMatrixRemovedEvent(object sender, MatrixEventArgs e)
        {
            if (!this.TreeView.InvokeRequired)
            {
                IBnCommunicationMatrix removedMatrix = e.CommunicationMatrix;
                // Drops the VariationIndexChanged subscription made in OnMatrixAddedEvent, then
                // removes the matrix node and unsubscribes its subtree.
                if (removedMatrix.DataBaseType == DataBaseType.Variant)
                {
                    (removedMatrix as ICommunicationMatrixInternal).VariationIndexChanged -=
                        new VariationIndexChanged(OnVariationIndexChanged);
                }
                RemoveTreeNode(e.CommunicationMatrix);
            }
            else
            {
                MatrixRemoved handler = new MatrixRemoved(OnMatrixRemovedEvent);
                this.TreeView.Invoke(handler, sender, e);
            }
        }

        private void AddDynamicMessage(IBnMessage message)
        {
            // The parent is the node of the matrix ConfigurationHelper reports for the message.
            // The message is inserted through GetLastIndex beside other messages of its type, and
            // its signal nodes are appended.
            TreeNode parentNode = GetTreeNode(ConfigurationHelper.GetCommunicationMatrix(message));
            if (parentNode != null && message != null)
            {
                string messageIconName = GetMessageIconName(message.Direction);
                TreeNode messageNode = CreateExtendedNode(messageIconName, parentNode, message, NodeAddType.Insert);
                BuildSignalNodes(message, messageNode);
                parentNode.Expand();
            }
        }

        private void RemovedDynamicMessage(IBnMessage message)
        {
            // Removes the message's node and its subscriptions, if it has a node.
            RemoveTreeNode(message);
        }

        private void OnUserCommunicationMatrixTextChanged(object sender, EventArgs e)
        {
            if (!this.TreeView.InvokeRequired)
            {
                IBnCommunicationMatrix matrix = sender as IBnCommunicationMatrix;
                TreeNode matrixNode = GetTreeNode(matrix);
                if (matrixNode != null)
                {
                    // A fixed connection shows the .dbc file, for example Body [body.dbc];
                    // otherwise the text is Body [].
                    if ((matrix as ICommunicationMatrixInternal).IsFixConnection)
                    {
                        matrixNode.Text = matrix.Name + " [" + matrix.SourceDBCFile + ".dbc]";
                    }
                    else
                    {
                        matrixNode.Text = matrix.Name + " []";
                    }
                }
            }
            else
            {
                EventHandler handler = new EventHandler(OnUserCommunicationMatrixTextChanged);
                this.TreeView.Invoke(handler, sender, e);
            }
        }

        private void OnVariationIndexChanged(object sender, VariationIndexEventArgs e)
        {
            if (!this.TreeView.InvokeRequired)
            {
                IBnCommunicationMatrix thisMatrix = sender as IBnCommunicationMatrix;
                // A PrevIndex of -1 means there is no earlier placement to remove; otherwise the
                // old node and its subscriptions go first. The rebuild uses the RXTX filter.
                if (e.PrevIndex != -1)
                {
                    RemoveTreeNode(thisMatrix);
                }
                BuildUDDB(thisMatrix,VisualizationFilter.RXTX);
            }
            else
            {
                VariationIndexChanged handler = new VariationIndexChanged(OnVariationIndexChanged);
                this.TreeView.Invoke(handler, sender, e);
            }
            
        }

        private void BuildUDDB(IBnCommunicationMatrix commMatrix, VisualizationFilter filterDir)
        {
            // Places a variant matrix under the node of the standard matrix matching its
            // VariationValue; if that node isn't in the tree, nothing happens.
            IBnController controller = commMatrix.Parent as IBnController;
            IBnCommunicationMatrix rtdb = ConfigurationHelper.GetCorrespondingRTDB(controller, commMatrix.VariationValue);
            TreeNode uuddbParentNode = GetTreeNode(rtdb);
            if (uuddbParentNode != null && commMatrix != null)
            {
                string ddbiconname = commMatrix.Active ? ActivatedUDDB : DisabledUDDB;
                // Appended with Add, so it follows the standard matrix's existing children.
                TreeNode uuddbNode = CreateExtendedNode(ddbiconname, uuddbParentNode, commMatrix, NodeAddType.Add);
                
                BuildNodeUnderCommunicationMatrix(commMatrix, uuddbNode, filterDir);                
            }
        }

        private void CreateMessageNodesIfConfigured(IBnCommunicationMatrix matrix)
        {
            if (matrix != null)
            {
                // Adds a node for each configured message of the matrix; unconfigured messages are
                // left out.
                foreach (IBnMessage bnMessage in matrix.BusMessages)
                {
                    if (bnMessage.Configured)
                    {
                        AddDynamicMessage(bnMessage);
                    }
                }
            }
        }

        protected virtual TreeNode RemoveTreeNode(object tagToRemove)
        {
            // Returns the removed node, or null when the tag had no node; the whole subtree is
            // unsubscribed before removal.
            TreeNode removeNode = GetTreeNode(tagToRemove);
            if (removeNode != null)
            {
                UnRegisterEvents(removeNode);
                removeNode.Remove();
            }
            return removeNode;
        }

        protected virtual void UnRegisterEvents(TreeNode treeNode)
        {
            // Children are handled first, except below message nodes, and then the node's own tag.
            if (treeNode  != null && (! (treeNode.Tag is IBnMessage)) )
            {
                UnRegisterChildNodesEvents(treeNode);
            }
            object tag = treeNode == null ? null : treeNode.Tag;
            if (tag != null)
            {
                // The dispatch mirrors the CreateExtendedNode branches that register events; tags
                // of any other kind fall through with nothing to undo.
                if (tag is IBnBusConfiguration)
                {
                    UnRegisterConfigurationEvents(tag as IBnBusConfiguration);
                }
                else if (tag is IBnHardware)
                {
                    UnRegisterHardwareEvents(tag as IBnHardware);
                }
                else if (tag is IBnController)
                {
                    UnRegisterControllerEvents(tag as IBnController);
                }
                else if (tag is IBnCommunicationMatrix)
                {
                    UnRegisterCommunicationMatrixEvents(tag as IBnCommunicationMatrix);
                }
                else if (tag is IBnMessage)
                {
                    UnRegisterMessageEvents(tag as IBnMessage);
                }
                else if (tag is IBnMonitoringFilter)
                {
                    UnRegisterMonitorFilterEvents(tag as IBnMonitoringFilter);
                }
                else if (tag is IBnLogging)
                {
                    UnRegisterLoggerEvents(tag as IBnLogging);
                }
                else if (tag is IBnReplay)
                {
                    UnRegisterReplayEvents(tag as IBnReplay);
                }
                else if (tag is IBnGateway)
                {
                    UnRegisterGatewayEvents(tag as IBnGateway);
                }
                else if (tag is IBnMonitor)
                {
                    UnRegisterMonitorEvents(tag as IBnMonitor);
                }              
            }
        }
        #endregion

    }
}
