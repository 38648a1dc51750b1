/*
 * Builds a tree in which each communication matrix node holds one node per network node, each
 * filled with the messages of that network node's channels. CAN messages without an ECU are added
 * directly under the matrix. Every node built for a CAN application message with an ECU is
 * recorded in m_DynMessageVsNodeMapper under its underlying message, with alias wrappers
 * unwrapped. This lets one message shown under several network nodes have all its nodes renamed,
 * re-iconed or removed together. The configured-changed handler uses the map for ECU messages and
 * the base lookup otherwise, the rename and icon handlers touch only mapped nodes, and each
 * handler re-invokes itself on the tree view's thread when needed.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using torneTec.BusNavigator.Automation;
using torneTec.BusNavigator.Automation.Internal;
using torneTec.BusNavigator.BusConfigurationDocument;
namespace torneTec.BusNavigator.BusNavigatorControl
{
    /// <summary>
    /// Network node hierarchy specific TreeBuilder
    /// </summary>
    class NetworkVariant : TreeBuilder
    {
        #region Member variables
        /// <summary>
        /// Keyed by the internal message of an alias, or by the message itself, and holding the
        /// tree nodes that show it. Entries are added in BuildMessageNode and removed when the
        /// message is unconfigured.
        /// </summary>
        private Dictionary<IBnMessage, List<TreeNode>> m_DynMessageVsNodeMapper = new Dictionary<IBnMessage, List<TreeNode>>();

        #endregion

        public NetworkVariant()
            : base()
        {
        }

        #region Private Methods

        protected override void OnMessageConfiguredChangedEvent(object sender, System.EventArgs e)
        {
            if (!TreeView.InvokeRequired)
            {
                IBnMessage message = sender as IBnMessage;

                if (message != null)
                {
                    Direction direction = Direction.BOTH;
                    // A message with an ECU appears under each network node that uses it, so every
                    // such network node is visited.
                    if ((message as IMessageInternal).IsECUPresent)
                    {
                        // Each network node is paired with a message object, and that value, not
                        // the sender, is the one built under the node.
                        Dictionary<IBnNetworkNode, IBnMessage> networkNodes = ConfigurationHelper.GetNetworkNodes(message);
                        foreach (IBnNetworkNode networkNode in networkNodes.Keys)
                        {
                            TreeNode networkNodeTreeNode = GetTreeNode(networkNode);
                            IBnCommunicationMatrix parentMatrix = networkNode.Parent as IBnCommunicationMatrix;
                            TreeNode parentMatrixTreeNode = GetTreeNode(parentMatrix);

                            // Network nodes that have no tree node, or whose parent is not a
                            // communication matrix, are skipped.
                            if (parentMatrix != null && networkNodeTreeNode != null)
                            {
                                if (parentMatrix.Parent is IControllerInternal)
                                {
                                    if (message.Configured)
                                    {
                                        // The direction comes from the owning controller's
                                        // VisualizationFilter. The variable keeps the last value
                                        // across iterations.
                                        direction = ConfigurationHelper.GetDirection((parentMatrix.Parent as IControllerInternal).VisualizationFilter);
                                        BuildMessageNode(networkNodes[networkNode], networkNodeTreeNode, direction);
                                        // The matrix node is expanded so that the added message
                                        // becomes visible.
                                        parentMatrixTreeNode.Expand();
                                    }
                                    else
                                    {
                                        // Removal goes through the map rather than the base
                                        // lookup, so every copy under every network node is
                                        // removed and its events unregistered. The first network
                                        // node that reaches this branch removes them all and
                                        // deletes the entry; later ones find no entry.
                                        IBnMessage internalMessage = message is AliasBusMessage ? (message as AliasBusMessage).InternalMessage as IBnMessage : message;

                                        if (m_DynMessageVsNodeMapper.ContainsKey(internalMessage))
                                        {
                                            List<TreeNode> dynamicMessages = m_DynMessageVsNodeMapper[internalMessage];
                                            foreach (TreeNode dynamicNode in dynamicMessages)
                                            {
                                                dynamicNode.Remove();
                                                UnRegisterEvents(dynamicNode);
                                            }
                                            // just knock out the need of tree node representing dynamic message type
                                            m_DynMessageVsNodeMapper.Remove(internalMessage);
                                        }
                                    }
                                }
                            }
                        }

                    }
                    else
                    {
                        // A message without an ECU sits directly under its matrix. It is added or
                        // removed there, with BOTH as the direction unless the owning controller's
                        // filter supplies one.
                        if (message.Configured)
                        {
                            IBnCommunicationMatrix parentMatrix = ConfigurationHelper.GetCommunicationMatrix(message);
                            TreeNode parentNode = GetTreeNode(parentMatrix);
                            //Getting the direction in visualization
                            if (parentMatrix.Parent is IControllerInternal)
                            {
                                direction = ConfigurationHelper.GetDirection((parentMatrix.Parent as IControllerInternal).VisualizationFilter);
                            }
                            BuildMessageNode(message, parentNode, direction);
                        }
                        else
                        {
                            RemoveTreeNode(message);
                        }
                    }
                }
            }
            else
            {
                TreeView.Invoke(new System.EventHandler(OnMessageConfiguredChangedEvent), new object[] { sender, e });
            }
        }

        protected override void OnDynamicMsgActivateStatusChanged(object sender, System.EventArgs e)
        {
            if (!TreeView.InvokeRequired)
            {
                IBnMessage message = sender as IBnMessage;

                // Aliases are unwrapped so that the lookup finds the entry shared by the alias and
                // its original.
                IBnMessage internalMessage = message is IAliasBusMessage ? (message as IAliasBusMessage).InternalMessage as IBnMessage : message;
                if (m_DynMessageVsNodeMapper.ContainsKey(internalMessage))
                {
                    List<TreeNode> dynamicMessages = m_DynMessageVsNodeMapper[internalMessage];
                    if (dynamicMessages != null)
                    {
                        foreach (TreeNode dynamicNode in dynamicMessages)
                        {
                            // Each node's icon comes from the message in its own tag, which may be
                            // an alias rather than the sender.
                            string imagename = GetMessageIconName(dynamicNode.Tag as IBnMessage);

                            dynamicNode.ImageIndex = dynamicNode.SelectedImageIndex = GetNodeImageIndex(imagename);
                        }
                    }
                }
            }
            else
            {
                TreeView.Invoke(new System.EventHandler(OnDynamicMsgActivateStatusChanged), new object[] { sender, e });
            }
        }

        protected override void OnMessageNameChanged(object sender, System.EventArgs e)
        {
            if (!TreeView.InvokeRequired)
            {
                IBnMessage message = sender as IBnMessage;

                IBnMessage internalMessage = message is IAliasBusMessage ? (message as IAliasBusMessage).InternalMessage as IBnMessage : message;
                // Only mapped nodes are updated, so this handler renames nothing for messages
                // without an ECU.
                if (m_DynMessageVsNodeMapper.ContainsKey(internalMessage))
                {
                    List<TreeNode> dynamicMessages = m_DynMessageVsNodeMapper[internalMessage];
                    if (dynamicMessages != null)
                    {
                        foreach (TreeNode dynamicNode in dynamicMessages)
                        {
                            // Each node takes the text of its own tagged message, which may be an
                            // alias rather than the sender.
                            dynamicNode.Text = dynamicNode.Tag.ToString();
                        }
                    }
                }
            }
            else
            {
                TreeView.Invoke(new System.EventHandler(OnMessageNameChanged), new object[] { sender, e });
            }
        }


        #endregion

        #region Protected methods

        /// <summary>
        /// Builds the network nodes and the messages without ECU underneath the communication matrix.
        /// </summary>
        /// <param name="matrix"></param>
        /// <param name="parentNode"></param>
        /// <param name="filter"></param>
        protected override void BuildNodeUnderCommunicationMatrix(IBnCommunicationMatrix matrix, TreeNode parentNode, VisualizationFilter filter)
        {
            // Builds the network node level and the matrix-level messages instead of a flat
            // message list.
            BuildNetworkNodes(matrix, parentNode, filter);
        }

        private void BuildNetworkNodes(IBnCommunicationMatrix matrix, TreeNode databaseNode, VisualizationFilter visualizationFiler)
        {
            // A null matrix adds nothing. Network nodes are added first, each expanded after its
            // messages are built. The matrix's own ECU-less CAN messages are added after them.
            if (matrix != null)
            {
                for (int i = 0, count = matrix.NetworkNodes.Count; i < count; i++)
                {
                    IBnNetworkNode networkNode = matrix.NetworkNodes[i];
                    TreeNode nodeNetworkNode = CreateExtendedNode(NetworkNode, databaseNode, networkNode, NodeAddType.Add);
                    BuildMessageNodes(networkNode, nodeNetworkNode, visualizationFiler);
                    nodeNetworkNode.Expand();
                }

                for (int i = 0, count = matrix.BusMessages.Count; i < count; i++)
                {
                    IBnMessage message = matrix.BusMessages[i] as IBnMessage;

                    // Only configured CAN messages without an ECU are placed at matrix level.
                    // Messages with an ECU are reached through the channels of their network nodes
                    // instead.
                    if (message is IBnCANMessage && message.Configured && (message as IMessageInternal).IsECUPresent == false)
                    {
                        // The filter maps to a direction: All keeps the message's own direction,
                        // RX passes SEND and TX passes RECEIVE. Any other value adds nothing.
                        switch (visualizationFiler)
                        {
                            case VisualizationFilter.All:
                                BuildMessageNode(message, databaseNode, message.Direction);
                                break;
                            case VisualizationFilter.RX:
                                BuildMessageNode(message, databaseNode, Direction.SEND);
                                break;
                            case VisualizationFilter.TX:
                                BuildMessageNode(message, databaseNode, Direction.RECEIVE);
                                break;
                        }
                    }
                }
            }
        }

        protected void BuildMessageNodes(IBnNetworkNode iBnNetworkNode, TreeNode databaseNode, VisualizationFilter visualizationFiler)
        {
            if (iBnNetworkNode != null)
            {
                // Messages are gathered from every channel of the network node. A message is
                // included when it is configured or is of type DynamicPDUPackage or ECUState.
                foreach (IBnChannel channel in iBnNetworkNode.Channels)
                {
                    for (int i = 0, count = channel.BusMessages.Count; i < count; i++)
                    {
                        IBnMessage message = channel.BusMessages[i] as IBnMessage;

                        if (message.Configured || message.MessageType == MessageType.DynamicPDUPackage || message.MessageType == MessageType.ECUState)
                        {
                            switch (visualizationFiler)
                            {
                                case VisualizationFilter.All:
                                    BuildMessageNode(message, databaseNode, message.Direction);
                                    break;
                                case VisualizationFilter.RX:
                                    BuildMessageNode(message, databaseNode, Direction.SEND);
                                    break;
                                case VisualizationFilter.TX:
                                    BuildMessageNode(message, databaseNode, Direction.RECEIVE);
                                    break;
                            }
                        }
                    }
                }
            }
        }

        protected override TreeNode BuildMessageNode(IBnMessage message, TreeNode parentNode, Direction visualizationDirection)
        {
            // The base builds the node first. It is then recorded in the map only when it exists
            // and shows a CAN application message with an ECU.
            TreeNode messageNode = base.BuildMessageNode(message, parentNode, visualizationDirection);


            if (message is IBnCANMessage && messageNode != null && (message as IMessageInternal).IsECUPresent && message.MessageType == MessageType.ApplicationBusMessage)
            {
                IBnMessage internalMessage = message is IAliasBusMessage ? (message as IAliasBusMessage).InternalMessage as IBnMessage : message;
                // The entry is created on first use, and a node already listed is skipped, so
                // building the same node twice does not duplicate it.
                if (!m_DynMessageVsNodeMapper.ContainsKey(internalMessage))
                {
                    m_DynMessageVsNodeMapper.Add(internalMessage, new List<TreeNode>());
                }
                if (!m_DynMessageVsNodeMapper[internalMessage].Contains(messageNode))
                {
                    m_DynMessageVsNodeMapper[internalMessage].Add(messageNode);
                }
            }

            return messageNode;
        }

        #endregion

    }
}
