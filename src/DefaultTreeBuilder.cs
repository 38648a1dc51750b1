/*
 * Fills a communication matrix node with its message nodes, all on one level, and keeps those
 * nodes in step with message events raised by the configuration. Each event handler first checks
 * TreeView.InvokeRequired and, when called from another thread, re-invokes itself through
 * TreeView.Invoke, so nodes are changed only on the tree view's thread. Node creation, lookup and
 * removal come from the TreeBuilder base.
 */
using System.Windows.Forms;
using torneTec.BusNavigator.Automation;
using torneTec.BusNavigator.Automation.Internal;
using torneTec.BusNavigator.BusConfigurationDocument;
namespace torneTec.BusNavigator.BusNavigatorControl
{
    public class DefaultTreeBuilder : TreeBuilder
    {
        public DefaultTreeBuilder()
        {
        }

        #region Protected methods

        protected override void BuildNodeUnderCommunicationMatrix(IBnCommunicationMatrix matrix, TreeNode parentNode, VisualizationFilter filter)
        {
            BuildMessagesNodes(matrix, parentNode, filter);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Builds all tree nodes for the messages below the communication matrix
        /// </summary>
        /// <param name="matrix"></param>
        /// <param name="databaseNode"></param>
        /// <param name="visualizationFiler"></param>
        private void BuildMessagesNodes(IBnCommunicationMatrix matrix, TreeNode databaseNode, VisualizationFilter visualizationFiler)
        {
            for (int i = 0, count = matrix.BusMessages.Count; i < count; i++)
            {
                IBnMessage message = matrix.BusMessages[i] as IBnMessage;

                // Configured messages are shown. DynamicPDUPackage and ECUState messages are shown
                // even when they are not configured.
                if (message.Configured || message.MessageType == MessageType.DynamicPDUPackage || message.MessageType == MessageType.ECUState)
                {
                    // The filter becomes a direction: All keeps the message's own direction, RX
                    // passes Direction.SEND and TX passes Direction.RECEIVE. Any other filter
                    // value adds no node.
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

        #endregion

        #region Private event handlers

        protected override void OnMessageConfiguredChangedEvent(object sender, System.EventArgs e)
        {
            if (!TreeView.InvokeRequired)
            {
                IBnMessage message = sender as IBnMessage;

                if (message != null)
                {
                    IBnCommunicationMatrix parentMatrix = ConfigurationHelper.GetCommunicationMatrix(message);
                    // BOTH is used unless the matrix belongs to an IControllerInternal, whose
                    // VisualizationFilter then gives the direction.
                    Direction direction = Direction.BOTH;
                    if (parentMatrix.Parent is IControllerInternal)
                    {
                        direction = ConfigurationHelper.GetDirection((parentMatrix.Parent as IControllerInternal).VisualizationFilter);
                    }

                    TreeNode parentNode = GetTreeNode(parentMatrix);
                    // Configuring a message adds its node under the matrix node, and unconfiguring
                    // removes it. The DynamicPDUPackage and ECUState exceptions of the initial
                    // build are not checked here.
                    if (message.Configured)
                    {
                        BuildMessageNode(message, parentNode, direction);
                    }
                    else
                    {
                        RemoveTreeNode(message);
                    }
                }
            }
            else
            {
                // Runs the same handler again on the tree view's thread with the original sender
                // and arguments; Invoke waits until it finishes.
                TreeView.Invoke(new System.EventHandler(OnMessageConfiguredChangedEvent), new object[] { sender, e });
            }
        }

        protected override void OnMessageNameChanged(object sender, System.EventArgs e)
        {
            if (!TreeView.InvokeRequired)
            {
                IBnMessage message = sender as IBnMessage;


                TreeNode node = GetTreeNode(message);
                if (node != null)
                {
                    // The node text comes from message.ToString(), so the shown name is whatever
                    // that returns.
                    node.Text = message.ToString();
                }
            }
            else
            {
                TreeView.Invoke(new System.EventHandler(OnMessageNameChanged), new object[] { sender, e });
            }
        }

        protected override void OnDynamicMsgActivateStatusChanged(object sender, System.EventArgs e)
        {
            if (!TreeView.InvokeRequired)
            {
                IBnMessage message = sender as IBnMessage;

                TreeNode node = GetTreeNode(message);
                if (node != null)
                {
                    // The icon is recomputed from the message's current state and applied to both
                    // the normal and the selected image.
                    string imagename = GetMessageIconName(message);
                    node.ImageIndex = node.SelectedImageIndex = GetNodeImageIndex(imagename);
                }
            }
            else
            {
                TreeView.Invoke(new System.EventHandler(OnDynamicMsgActivateStatusChanged), new object[] { sender, e });
            }
        }
        #endregion
    }

}
