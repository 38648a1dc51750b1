/*
 * Checks that the navigator tree keeps up with edits made to a configuration after it is shown:
 * items added to or removed from its lists, renamed, activated, started or stopped, and matrices
 * and messages whose place depends on other properties. Each test builds a fresh Sample, gives it
 * to a Host, changes the model directly, then reads the tree back through the Host's lookups by
 * node Tag, child texts and icon key names. Apart from one explicit Reload, no refresh call sits
 * between a change and its assertion, so the tree must react to the model's own change
 * notifications.
 */
using System.Linq;
using System.Windows.Forms;
using torneTec.BusNavigator.Automation;
using torneTec.BusNavigator.Automation.Internal;
using torneTec.BusNavigator.BusConfigurationDocument;
using Xunit;

namespace BusNavigatorControlTests
{
    /// <summary>The tree follows the configuration's change events.</summary>
    public class DocumentTests
    {
        private static string[] Children(Host host, object item)
        {
            // Only the direct children are read, in display order, so these assertions check both
            // membership and placement among siblings.
            return host.Node(item).Nodes.Cast<TreeNode>().Select(node => node.Text).ToArray();
        }

        [Fact]
        public void FiltersAreInsertedInGroupOrderRemovedRenamedAndActivated()
        {
            using (Host host = new Host())
            {
                Sample sample = new Sample("Sys");
                // The LIN logger is added before the tree is built so the new LIN filter has an
                // existing group to sort after.
                sample.LinController.Loggings.Add(new Logging("LinLogger"));
                host.Add(sample.Configuration);

                MonitoringFilter added = new MonitoringFilter("Added");
                sample.Controller.MonitoringFilters.Add(added);
                sample.LinController.MonitoringFilters.Add(new MonitoringFilter("LinFilter"));
                sample.Configuration.MonitoringFilters.Add(new MonitoringFilter("TopAdded"));
                // The expected order places children by group (monitor, loggers, replays, filters,
                // matrices), with an added filter at the end of its group rather than at the end
                // of the node.
                Assert.Equal(new[] { "CAN1 Monitor", "Logger", "Replay", "Filter", "Added", "Body [body.dbc]" }, Children(host, sample.Controller));
                Assert.Equal(new[] { "LinLogger", "LinFilter", "LinDb [lin]" }, Children(host, sample.LinController));
                // The fixed index ties this to the configuration root's child order: the new
                // filter is expected after the root's own monitor, logger and filter, so adding
                // root items to Sample ahead of that group shifts it.
                Assert.Equal("TopAdded", host.Tree.Nodes[0].Nodes[3].Text);

                added.Name = "Renamed";
                Assert.Equal("Renamed", host.Node(added).Text);
                added.Active = true;
                host.Select(added);
                // Setting the same value again while the node is selected checks that a repeated
                // notification leaves the icon as expected.
                added.Active = true;
                Assert.Equal("MonitorFilter", host.Icon(host.Node(added)));

                sample.Controller.MonitoringFilters.Remove(added);
                // The filter put in by Sample is removed as well, so removal is covered both for
                // items present when the tree was built and for ones added later.
                sample.Configuration.MonitoringFilters.Remove(sample.ConfigurationFilter);
                Assert.Null(host.Node(added));
                Assert.Null(host.Node(sample.ConfigurationFilter));
            }
        }

        [Fact]
        public void LoggersAreAddedRemovedRenamedAndShowTheirRunningState()
        {
            using (Host host = new Host())
            {
                Sample sample = new Sample("Sys");
                host.Add(sample.Configuration);

                Logging added = new Logging("Added");
                sample.Controller.Loggings.Add(added);
                sample.LinController.Loggings.Add(new Logging("LinLogger"));
                Assert.Equal(new[] { "CAN1 Monitor", "Logger", "Added", "Replay", "Filter", "Body [body.dbc]" }, Children(host, sample.Controller));
                Assert.Equal(new[] { "LinLogger", "LinDb [lin]" }, Children(host, sample.LinController));

                added.IsLoggingRunning = true;
                Assert.Equal("ActiveLogger", host.Icon(host.Node(added)));
                added.IsLoggingRunning = false;
                Assert.Equal("DisableLogger", host.Icon(host.Node(added)));
                added.Name = "Renamed";
                Assert.Equal("Renamed", host.Node(added).Text);

                // Delete on the item itself, not a list Remove, is expected to take the node away
                // too.
                added.Delete();
                Assert.Null(host.Node(added));
            }
        }

        [Fact]
        public void MonitorsFollowTheirViewStateAndName()
        {
            using (Host host = new Host())
            {
                Sample sample = new Sample("Sys");
                host.Add(sample.Configuration);
                // The hardware's built-in monitor is cast because Hardware exposes it by another
                // type; ViewVisible and IsMonitoring are set on the concrete Monitor.
                Monitor monitor = (Monitor)sample.Lin.Monitor;

                monitor.ViewVisible = true;
                // Showing the view adds the monitor node ahead of the hardware's logger and
                // controller; hiding it at the end removes only that node.
                Assert.Equal(new[] { "LIN HW Monitor", "HwLogger", "LIN1" }, Children(host, sample.Lin));
                monitor.IsMonitoring = true;
                Assert.Equal("ActiveMonitor", host.Icon(host.Node(monitor)));
                monitor.Name = "Renamed";
                Assert.Equal("Renamed", host.Node(monitor).Text);

                monitor.ViewVisible = false;
                Assert.Null(host.Node(monitor));
                Assert.Equal(new[] { "HwLogger", "LIN1" }, Children(host, sample.Lin));
            }
        }

        [Fact]
        public void ReplaysAreAddedRemovedRenamedAndShowRunningAndActiveState()
        {
            using (Host host = new Host())
            {
                Sample sample = new Sample("Sys");
                sample.LinController.Loggings.Add(new Logging("LinLogger"));
                host.Add(sample.Configuration);

                // The replay is active before it is added, so its first node must already show
                // ActiveReplay.
                Replay added = new Replay("Added") { Active = true };
                sample.Controller.Replays.Add(added);
                sample.LinController.Replays.Add(new Replay("LinReplay"));
                Assert.Equal(new[] { "CAN1 Monitor", "Logger", "Replay", "Added", "Filter", "Body [body.dbc]" }, Children(host, sample.Controller));
                Assert.Equal(new[] { "LinLogger", "LinReplay", "LinDb [lin]" }, Children(host, sample.LinController));
                Assert.Equal("ActiveReplay", host.Icon(host.Node(added)));

                // Running overrides active: running shows EnabledReplay, stopped but active
                // returns to ActiveReplay, and inactive shows DisableReplay.
                added.IsReplayRunning = true;
                Assert.Equal("EnabledReplay", host.Icon(host.Node(added)));
                added.IsReplayRunning = false;
                Assert.Equal("ActiveReplay", host.Icon(host.Node(added)));
                added.Active = false;
                Assert.Equal("DisableReplay", host.Icon(host.Node(added)));
                added.Name = "Renamed";
                Assert.Equal("Renamed", host.Node(added).Text);

                sample.Controller.Replays.Remove(added);
                Assert.Null(host.Node(added));
            }
        }

        [Fact]
        public void MatricesShowActiveStateAndAVariantFollowsItsVariationIndex()
        {
            using (Host host = new Host())
            {
                Sample sample = new Sample("Sys");
                // The last constructor argument is the index a variant matches: Body was built
                // with 0 and Chassis with 1.
                CommunicationMatrix chassis = new CommunicationMatrix("Chassis", "chassis", DataBaseType.Standard, 1);
                sample.Controller.CommunicationMatrices.Add(chassis);
                host.Add(sample.Configuration);

                sample.Standard.Active = true;
                Assert.Equal("ActivatedRTDB", host.Icon(host.Node(sample.Standard)));

                // A variant whose VariationValue is -1 matches no standard matrix, so it is
                // expected to have no node until the value changes.
                CommunicationMatrix variant = new CommunicationMatrix("Late", "late", DataBaseType.Variant, -1);
                sample.Controller.CommunicationMatrices.Add(variant);
                Assert.Null(host.Node(variant));
                variant.VariationValue = 0;
                Assert.Same(host.Node(sample.Standard), host.Node(variant).Parent);
                // Changing the value moves the existing node from Body to Chassis rather than
                // adding a second one, as the two following assertions check.
                variant.VariationValue = 1;
                Assert.Same(host.Node(chassis), host.Node(variant).Parent);
                Assert.Equal(new[] { "Late[]" }, Children(host, chassis));
                Assert.DoesNotContain("Late[]", Children(host, sample.Standard));
                variant.Active = true;
                Assert.Equal("ActivatedUDDB", host.Icon(host.Node(variant)));

                variant.IsFixConnection = true;
                // A fixed connection shows the file with its .dbc extension in brackets; after
                // unfixing and renaming the text is "Later []", with a space that the first
                // "Late[]" did not have.
                Assert.Equal("Late [late.dbc]", host.Node(variant).Text);
                variant.IsFixConnection = false;
                variant.Name = "Later";
                Assert.Equal("Later []", host.Node(variant).Text);

                // Removing a matrix that holds the variant must drop its node.
                sample.Controller.CommunicationMatrices.Remove(chassis);
                Assert.Null(host.Node(chassis));
            }
        }

        [Fact]
        public void VisualizationFilterRebuildsTheMessagesForAllRxAndTx()
        {
            using (Host host = new Host())
            {
                Sample sample = new Sample("Sys");
                host.Add(sample.Configuration);

                // By the directions Sample gives, RX is expected to show only Light (built TX) and
                // TX to show Speed and Free (built RX); Dyn, built RXTX, shows only under All. The
                // variant matrix node stays last each time.
                sample.Controller.VisualizationFilter = VisualizationFilter.RX;
                Assert.Equal(new[] { "Light (0x20)", "BodyVariant[]" }, Children(host, sample.Standard));
                sample.Controller.VisualizationFilter = VisualizationFilter.TX;
                Assert.Equal(new[] { "Speed (0x10)", "Free (0x40)", "BodyVariant[]" }, Children(host, sample.Standard));
                sample.Controller.VisualizationFilter = VisualizationFilter.All;
                Assert.Equal(new[] { "Speed (0x10)", "Light (0x20)", "Dyn (0x30)", "Free (0x40)", "BodyVariant[]" }, Children(host, sample.Standard));
            }
        }

        [Theory]
        [InlineData(NavigatorTreeType.TreeOfTypes)]
        [InlineData(NavigatorTreeType.NetworknodeHierarchy)]
        public void DynamicMessagesFollowConfigurationActivationAndID(NavigatorTreeType treeType)
        {
            using (Host host = new Host())
            {
                Sample sample = new Sample("Sys");
                CANMessage solo = new CANMessage("Solo", 0x50, Direction.TX, MessageType.Dynamic);
                sample.Standard.BusMessages.Add(solo);
                host.Add(sample.Configuration);
                sample.Configuration.TreeType = treeType;
                // Reload is called after changing TreeType so the tree is built again in the
                // chosen layout before the messages change.
                sample.Configuration.Reload();
                // Sample puts Dyn in ECU1's channel and an alias of it in ECU2's channel, so the
                // network node layout is expected to show two nodes for it and the tree of types
                // one.
                int dynamicNodes = treeType == NavigatorTreeType.TreeOfTypes ? 1 : 2;

                sample.Dynamic.Configured = false;
                solo.Configured = false;
                // Unconfigured messages must have no node at all, aliases included, which is why
                // Nodes is used here instead of Node.
                Assert.Empty(Nodes(host, sample.Dynamic));
                Assert.Empty(Nodes(host, solo));

                sample.Dynamic.Configured = true;
                solo.Configured = true;
                Assert.Equal(dynamicNodes, Nodes(host, sample.Dynamic).Length);
                // Configuring a message that had no node must put it back under its matrix.
                Assert.Same(host.Node(sample.Standard), host.Node(solo).Parent);

                sample.Dynamic.Active = true;
                sample.Dynamic.ID = 0x31;
                // Every node of Dyn, alias included, must pick up both the new ID in its text and
                // the active icon.
                Assert.All(Nodes(host, sample.Dynamic), node => Assert.Equal("Dyn (0x31) ActiveDynamicTXRXMessage", node.Text + " " + host.Icon(node)));
            }
        }

        /// <summary>The nodes of a message and of its aliases.</summary>
        private static TreeNode[] Nodes(Host host, BusMessage message)
        {
            // Aliases are matched through InternalMessage because an alias node's Tag is the alias
            // object, not the message it stands for.
            return host.All().Where(node => node.Tag == message
                || (node.Tag as IAliasBusMessage)?.InternalMessage == message).ToArray();
        }

        [Fact]
        public void GatewaysShowTheirActiveState()
        {
            using (Host host = new Host())
            {
                Sample sample = new Sample("Sys");
                host.Add(sample.Configuration);

                sample.MatrixGateway.Active = true;
                // Only the gateway that names matrices is toggled; the icon key switches between
                // OperationalGateway and NonOperationalGateway.
                Assert.Equal("OperationalGateway", host.Icon(host.Node(sample.MatrixGateway)));
                sample.MatrixGateway.Active = false;
                Assert.Equal("NonOperationalGateway", host.Icon(host.Node(sample.MatrixGateway)));
            }
        }
    }
}
