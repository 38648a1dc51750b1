/*
 * Tests how the bus navigator control reacts to mouse, keyboard, focus and window-message input.
 * Each test builds a sample bus configuration, shows it in a Host wrapper around the control's
 * tree, and drives input through Host helpers or raw Win32 messages. It then checks the tree
 * state, the menus and double-clicks recorded by the provider, and the sample's model objects.
 * Modifier keys set with Host.Hold are static, so a test releases them with Keys.None when a later
 * step needs a plain click.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using torneTec.BusNavigator.Automation;
using torneTec.BusNavigator.BusConfigurationDocument;
using torneTec.BusNavigator.Internal;
using Xunit;

namespace BusNavigatorControlTests
{
    public class InputTests
    {
        /// <summary>
        /// Standard Win32 message and virtual-key codes, sent straight to the tree's window
        /// procedure so key and focus handling runs as it would for real input.
        /// </summary>
        private const int WM_SETFOCUS = 0x7;
        private const int WM_KILLFOCUS = 0x8;
        private const int WM_KEYDOWN = 0x100;
        private const int WM_KEYUP = 0x101;
        private const int VK_RETURN = 0x0D;
        private const int VK_F2 = 0x71;

        /// <summary>
        /// Joins the item texts of the most recently shown menu with "|", so a one-item menu reads
        /// as its text alone, e.g. "Filter", and two items would read "A|B".
        /// </summary>
        private static string MenuText(Host host)
        {
            return string.Join("|", host.Menus.LastMenu.Items.Cast<ToolStripItem>().Select(item => item.Text));
        }

        [Fact]
        public void RightClickAndAppsKeyShowTheProviderMenu()
        {
            using (Host host = new Host())
            {
                Sample sample = new Sample("Sys");
                host.Add(sample.Configuration);

                // A right click must also move the tree selection to the clicked node before the
                // menu opens, which the next assertion checks through the node's Tag.
                host.RightClick(sample.Filter);
                Assert.Same(sample.Filter, host.Tree.SelectedNode.Tag);
                Assert.Equal("Filter", MenuText(host));
                Assert.True(host.Menus.LastMenu.Visible);

                host.Select(sample.Logger);
                host.Key(Keys.Apps);
                Assert.Equal("Logger", MenuText(host));

                // With Control held, the second selection adds to the first, so the menu is built
                // for both messages rather than for the clicked one.
                host.Select(sample.Rx);
                Host.Hold(Keys.Control);
                host.Select(sample.Tx);
                host.RightClick(sample.Tx);
                Assert.Equal("2 messages", MenuText(host));
                host.Menus.LastMenu.Close();
                // After the menu is closed, the Apps key must still see both messages, which shows
                // the multi-selection outlives the menu.
                host.Key(Keys.Apps);
                Assert.Equal("2 messages", MenuText(host));
            }
        }

        [Fact]
        public void AppsKeyAndEnterWithoutSelectionOrProviderDoNothing()
        {
            using (Host host = new Host())
            {
                Sample sample = new Sample("Sys");
                host.Add(sample.Configuration);

                // The first Apps and Enter run with nothing selected; the second pair runs with a
                // selection but no provider; neither may open a menu or report an item.
                host.Key(Keys.Apps);
                Host.Send(host.Tree, WM_KEYDOWN, VK_RETURN);
                host.Control.SetContextMenuProvider(null);
                host.Select(sample.Logger);
                host.Key(Keys.Apps);
                Host.Send(host.Tree, WM_KEYDOWN, VK_RETURN);
                Assert.Null(host.Menus.LastMenu);
                Assert.Empty(host.Menus.DoubleClickedItems);
            }
        }

        [Fact]
        public void DoubleClickAndEnterHandTheItemToTheProvider()
        {
            using (Host host = new Host())
            {
                Sample sample = new Sample("Sys");
                // Adding a logging gives the filter a child node, so its node can be expanded and
                // the double-click toggle is visible.
                sample.Filter.Loggings.Add(new Logging("FilterLogger"));
                host.Add(sample.Configuration);
                TreeNode filterNode = host.Node(sample.Filter);
                TreeNode processorNode = host.Node(sample.Master);
                Assert.True(filterNode.IsExpanded);

                // The raised args mean a left-button double-click at 0,0; the handler toggles
                // expansion, collapsing the expanded filter and expanding the processor, and also
                // reports each item to the provider.
                Host.Raise(host.Tree, "OnNodeMouseDoubleClick", new TreeNodeMouseClickEventArgs(filterNode, MouseButtons.Left, 2, 0, 0));
                Assert.False(filterNode.IsExpanded);
                Host.Raise(host.Tree, "OnNodeMouseDoubleClick", new TreeNodeMouseClickEventArgs(processorNode, MouseButtons.Left, 2, 0, 0));
                Assert.True(processorNode.IsExpanded);

                host.Select(sample.Rx);
                Host.Send(host.Tree, WM_KEYDOWN, VK_RETURN);
                // The recorded order shows that double-clicks and Enter feed the same list, in the
                // order they happened.
                Assert.Equal(new object[] { sample.Filter, sample.Master, sample.Rx }, host.Menus.DoubleClickedItems);
            }
        }

        [Fact]
        public void DeleteKeyDeletesTheSelectedDeletableItem()
        {
            using (Host host = new Host())
            {
                Sample sample = new Sample("Sys");
                host.Add(sample.Configuration);

                // The processor node survives Delete, so deletion applies only to deletable items;
                // the replay is removed from both the model and the tree.
                host.Select(sample.Master);
                host.Key(Keys.Delete);
                Assert.NotNull(host.Node(sample.Master));

                host.Select(sample.Replay);
                host.Key(Keys.Delete);
                Assert.Empty(sample.Controller.Replays);
                Assert.Null(host.Node(sample.Replay));
            }
        }

        [Fact]
        public void F2RenamesAnEditableItemWithTheTrimmedName()
        {
            using (Host host = new Host())
            {
                Sample sample = new Sample("Sys");
                host.Add(sample.Configuration);

                host.Select(sample.Filter);
                // F2 is handled on key-up, so WM_KEYUP rather than WM_KEYDOWN is what starts label
                // editing.
                Host.Send(host.Tree, WM_KEYUP, VK_F2);
                Assert.True(host.Node(sample.Filter).IsEditing);
                // The label editor is the visible TextBox among the tree's child controls;
                // EndEdit(false) commits its text instead of cancelling.
                host.Tree.Controls.OfType<TextBox>().Single(box => box.Visible).Text = " Renamed ";
                host.Node(sample.Filter).EndEdit(false);

                Assert.Equal("Renamed", sample.Filter.Name);
                Assert.Equal("Renamed", host.Node(sample.Filter).Text.Trim());
            }
        }

        [Fact]
        public void RenameIsRefusedForSameNameOtherItemsAndNetworkMatrices()
        {
            using (Host host = new Host())
            {
                Sample sample = new Sample("Sys");
                CommunicationMatrix network = new CommunicationMatrix("Net", "net", DataBaseType.Network, 0);
                sample.Controller.CommunicationMatrices.Add(network);
                host.Add(sample.Configuration);

                host.Select(sample.Logger);
                Host.Send(host.Tree, WM_KEYUP, VK_F2);
                // "LOGGER" differs from the current name only by case, and the rename is refused,
                // so the model name and the node text both stay "Logger".
                host.Tree.Controls.OfType<TextBox>().Single(box => box.Visible).Text = "LOGGER";
                host.Node(sample.Logger).EndEdit(false);
                Assert.Equal("Logger", sample.Logger.Name);
                Assert.Equal("Logger", host.Node(sample.Logger).Text);

                // Neither a processor nor a matrix of type Network may enter label editing at all.
                foreach (object item in new object[] { sample.Master, network })
                {
                    host.Select(item);
                    Host.Send(host.Tree, WM_KEYUP, VK_F2);
                    Assert.False(host.Node(item).IsEditing);
                }
            }
        }

        [Fact]
        public void CtrlAndShiftSelectMessagesAndOtherNodesReplaceTheSelection()
        {
            using (Host host = new Host())
            {
                Sample sample = new Sample("Sys");
                host.Add(sample.Configuration);

                // Shift with no earlier anchor selects only the clicked message; after a plain
                // select of Rx, Shift on Dynamic fills the range between them, including Tx.
                Host.Hold(Keys.Shift);
                host.Select(sample.Tx);
                Assert.Equal(new object[] { sample.Tx }, host.SelectedItems());
                Host.Hold(Keys.None);
                host.Select(sample.Rx);
                Host.Hold(Keys.Shift);
                host.Select(sample.Dynamic);
                Assert.Equal(new object[] { sample.Rx, sample.Tx, sample.Dynamic }, host.SelectedItems());
                Assert.Equal(SystemColors.Highlight, host.Node(sample.Tx).BackColor);

                // With Control held, clicking a selected message removes it and restores the
                // tree's back color, and clicking an unselected one appends it.
                Host.Hold(Keys.Control);
                host.Select(sample.Tx);
                Assert.Equal(new object[] { sample.Rx, sample.Dynamic }, host.SelectedItems());
                Assert.Equal(host.Tree.BackColor, host.Node(sample.Tx).BackColor);
                host.Select(sample.NoEcu);
                Assert.Equal(new object[] { sample.Rx, sample.Dynamic, sample.NoEcu }, host.SelectedItems());

                // Losing focus repaints selected nodes in the Control color; regaining focus
                // restores Highlight.
                Host.Send(host.Tree, WM_KILLFOCUS, 0);
                Assert.Equal(SystemColors.Control, host.Node(sample.Rx).BackColor);
                Host.Send(host.Tree, WM_SETFOCUS, 0);
                Assert.Equal(SystemColors.Highlight, host.Node(sample.Rx).BackColor);

                // A non-message node replaces the whole selection even with Control still held,
                // and Shift from it selects only the clicked message rather than a range.
                host.Select(sample.Filter);
                Assert.Equal(new object[] { sample.Filter }, host.SelectedItems());
                Host.Hold(Keys.Shift);
                host.Select(sample.Rx);
                Assert.Equal(new object[] { sample.Rx }, host.SelectedItems());
                Host.Hold(Keys.None);
                host.Select(sample.Tx);
                Assert.Equal(new object[] { sample.Tx }, host.SelectedItems());
            }
        }

        [Fact]
        public void SelectionIsReportedToTheOwningConfiguration()
        {
            using (Host host = new Host())
            {
                Sample first = new Sample("Sys");
                Sample second = new Sample("Other");
                host.Add(first.Configuration);
                host.Add(second.Configuration);

                // Each configuration keeps its own SelectedItem, so selecting in the first one
                // must not overwrite the second's.
                host.Select(second.Mode);
                host.Select(first.Replay);
                Assert.Same(second.Mode, second.Configuration.SelectedItem);
                Assert.Same(first.Replay, first.Configuration.SelectedItem);
            }
        }

        [Fact]
        public void MonitoringAndAnimationMessagesSetAndClearTheFlags()
        {
            using (Host host = new Host())
            {
                // The monitoring and animation flags are static fields, so their values persist
                // across tests; each start message sets one flag and each stop message clears only
                // its own.
                Host.Send(host.Control, MonitoringAnimationNotifications.m_msgCANMonitoringStarted, 0);
                Host.Send(host.Control, MonitoringAnimationNotifications.m_msgLINMonitoringStarted, 0);
                Host.Send(host.Control, MonitoringAnimationNotifications.m_msgAnimationStarted, 0);
                Assert.True(MonitoringAnimationNotifications.m_bCANMonitoringRunning && MonitoringAnimationNotifications.m_bLINMonitoringRunning && MonitoringAnimationNotifications.m_bAnimationRunning);

                Host.Send(host.Control, MonitoringAnimationNotifications.m_msgCANMonitoringStopped, 0);
                Assert.False(MonitoringAnimationNotifications.m_bCANMonitoringRunning);
                Host.Send(host.Control, MonitoringAnimationNotifications.m_msgLINMonitoringStopped, 0);
                Assert.False(MonitoringAnimationNotifications.m_bLINMonitoringRunning);
                Host.Send(host.Control, MonitoringAnimationNotifications.m_msgAnimationStopped, 0);
                Assert.False(MonitoringAnimationNotifications.m_bAnimationRunning);
            }
        }
    }
}
