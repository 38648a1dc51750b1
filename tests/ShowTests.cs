/*
 * Tests how bus configurations are shown, rebuilt and removed in the navigator tree. A Host adds
 * Sample configurations to the control, and Host.Dump renders the nodes as indented text to
 * compare with an expected layout. The tests cover adding configurations, including a null one and
 * a repeated add, removing them, reloading after model changes, and switching the tree type from
 * the root's context menu. They check that each root keeps its position through these changes.
 */
using System.Linq;
using System.Windows.Forms;
using torneTec.BusNavigator.Automation.Internal;
using torneTec.BusNavigator.BusConfigurationDocument;
using Xunit;

namespace BusNavigatorControlTests
{
    public class ShowTests
    {
        /// <summary>
        /// Expected Dump output for a "Sys" sample: two spaces per tree level, then the node text
        /// and, in braces, the icon name the node is drawn with.
        /// </summary>
        private const string SampleTree =
            "Sys {RootNode}\n" +
            "  TopMonitor {DisableMonitor}\n" +
            "  TopLogger {DisableLogger}\n" +
            "  TopFilter {MonitorFilter}\n" +
            "  Master {Processor}\n" +
            "    CAN HW {RTCANHW}\n" +
            "      HwFilter {MonitorFilter}\n" +
            "      CAN1 {Controller}\n" +
            "        CAN1 Monitor {DisableMonitor}\n" +
            "        Logger {DisableLogger}\n" +
            "        Replay {DisableReplay}\n" +
            "        Filter {MonitorFilter}\n" +
            "        Body [body.dbc] {DisabledRTDB}\n" +
            "          Speed (0x10) {RXMessage}\n" +
            "            Mode {ModeManagerSignal}\n" +
            "            Depends {ModeDependentSignal}\n" +
            "            Plain {MessageSig}\n" +
            "          Light (0x20) {TXMessage}\n" +
            "          Dyn (0x30) {RXTXMessage}\n" +
            "          Free (0x40) {RXMessage}\n" +
            "          BodyVariant[] {DisabledUDDB}\n" +
            "    LIN HW {RTLINHW}\n" +
            "      HwLogger {DisableLogger}\n" +
            "      LIN1 {Controller}\n" +
            "        LinDb [lin] {DisabledRTDB}\n" +
            "          Seat (0x5) {TXMessage}\n" +
            "  Slave {Processor}\n" +
            "  GW[CAN1-LIN1] {OperationalGateway}\n" +
            "  MGW[Body-LinDb] {NonOperationalGateway}\n";

        [Fact]
        public void AddBusConfigurationShowsEveryNodeWithItsIcon()
        {
            using (Host host = new Host())
            {
                Sample first = new Sample("Sys");
                host.Add(first.Configuration);
                Assert.Equal(SampleTree, host.Dump(host.Tree.Nodes));

                host.Add(new Sample("Other").Configuration);
                // Adding an already shown configuration again adds nothing, so the roots stay
                // "Sys" then "Other".
                host.Add(first.Configuration);
                Assert.Equal(new[] { "Sys", "Other" }, host.Roots());
                // The second sample renders the same layout, and only its root text differs.
                Assert.Equal(SampleTree + SampleTree.Replace("Sys {", "Other {"), host.Dump(host.Tree.Nodes));
            }
        }

        [Fact]
        public void NullConfigurationIsReportedAndAddsNothing()
        {
            using (Host host = new Host())
            {
                // ErrorHandler.Messages is shared across tests, so it is cleared before the null
                // add, which is expected to report the error twice, once for display and once to
                // the log.
                ErrorHandler.Messages.Clear();
                host.Add(null);
                Assert.Empty(host.Tree.Nodes);
                Assert.Equal(new[] { "Error ConfigurationNotInitialized (ShowBoth)", "Error ConfigurationNotInitialized (log)" }, ErrorHandler.Messages);
            }
        }
    
        [Fact]
        public void RemoveBusConfigurationTakesItsTreeAndEventsAway()
        {
            using (Host host = new Host())
            {
                Sample first = new Sample("Sys");
                host.Add(first.Configuration);
                host.Add(new Sample("Other").Configuration);
                host.Control.RemoveBusConfiguration(first.Configuration);
                // Removing a configuration that was never added is ignored rather than failing,
                // and the remaining root is unaffected.
                host.Control.RemoveBusConfiguration(new BusConfiguration("Unknown"));
                Assert.Equal(new[] { "Other" }, host.Roots());

                // A filter's activation handler reads the selected node, so with nothing selected
                // it would throw if it were still attached.
                host.Tree.SelectedNode = null;
                first.Filter.Active = true;
                // Reloading a removed configuration must not bring its tree back.
                first.Configuration.Reload();
                Assert.Equal(new[] { "Other" }, host.Roots());
            }
        }

        [Fact]
        public void ReloadRebuildsAtTheSamePositionInTheStoredTreeType()
        {
            using (Host host = new Host())
            {
                Sample first = new Sample("Sys");
                host.Add(first.Configuration);
                host.Add(new Sample("Other").Configuration);
                // The model is changed behind the tree, and Reload rebuilds the root in its old
                // first slot, using the stored tree type.
                first.Configuration.SlaveProcessors.Add(new Processor("Late"));
                first.Configuration.TreeType = NavigatorTreeType.NetworknodeHierarchy;
                first.Configuration.Reload();

                Assert.Equal(new[] { "Sys", "Other" }, host.Roots());
                Assert.Equal("Late", host.Tree.Nodes[0].Nodes.Cast<TreeNode>().Last(n => n.Tag is Processor).Text);
                // ECU nodes exist only in the network-node hierarchy, so finding one shows the
                // stored type was applied.
                Assert.NotNull(host.Node(first.Ecu));
            }
        }

        [Fact]
        public void RootMenuTogglesTheNetworkNodeHierarchy()
        {
            using (Host host = new Host())
            {
                Sample second = new Sample("Other");
                host.Add(new Sample("Sys").Configuration);
                host.Add(second.Configuration);

                host.RightClick(second.Configuration);
                // The toggle is the first item of the root's menu; clicking it changes the
                // configuration's TreeType and rebuilds the root in place.
                ToolStripMenuItem toggle = (ToolStripMenuItem)host.Menus.LastMenu.Items[0];
                Assert.Equal("Network node hierarchy", toggle.Text);
                toggle.PerformClick();

                Assert.Equal(NavigatorTreeType.NetworknodeHierarchy, second.Configuration.TreeType);
                Assert.Equal(new[] { "Sys", "Other" }, host.Roots());
                // Messages are grouped under the ECU that uses them, so Dyn appears under both
                // ECUs, while Free and the variant node, which belong to no ECU, stay at the
                // database level.
                Assert.Equal(
                    "ECU1 {NetworkNode}\n" +
                    "  Speed (0x10) {RXMessage}\n" +
                    "    Mode {ModeManagerSignal}\n" +
                    "    Depends {ModeDependentSignal}\n" +
                    "    Plain {MessageSig}\n" +
                    "  Light (0x20) {TXMessage}\n" +
                    "  Dyn (0x30) {RXTXMessage}\n" +
                    "ECU2 {NetworkNode}\n" +
                    "  Dyn (0x30) {RXTXMessage}\n" +
                    "Free (0x40) {RXMessage}\n" +
                    "BodyVariant[] {DisabledUDDB}\n", host.Dump(host.Node(second.Standard).Nodes));

                // A second click switches back to the tree of types, and the ECU nodes disappear.
                host.RightClick(second.Configuration);
                ((ToolStripMenuItem)host.Menus.LastMenu.Items[0]).PerformClick();
                Assert.Equal(NavigatorTreeType.TreeOfTypes, second.Configuration.TreeType);
                Assert.Null(host.Node(second.Ecu));
                Assert.Equal(new[] { "Sys", "Other" }, host.Roots());
            }
        }
    }
}
