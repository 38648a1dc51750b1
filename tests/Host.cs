/*
 * Hosts a navigator control the way the host program does and gives tests ways to read and drive
 * its tree. The constructor docks the control in a shown form, sets the menu provider and finds
 * the control's only TreeView; lookups then walk that tree by node Tag, and input helpers call the
 * tree's protected handlers through reflection instead of sending real input. Hold writes the
 * process-wide key state of the X11 keyboard, which is one reason tests run one at a time; Dispose
 * clears it and closes the form. Sample builds a configuration with one of each kind of item for
 * the tests to change.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using torneTec.BusNavigator.Automation;
using torneTec.BusNavigator.BusConfigurationDocument;
using torneTec.BusNavigator.Internal;
using Xunit;
using NavigatorControl = torneTec.BusNavigator.BusNavigatorControl.BusNavigatorControl;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BusNavigatorControlTests
{
    /// <summary>
    /// Does what the host program does: a form with the control docked, the stand-in's menu
    /// provider set, and the tree found as the control's child TreeView.
    /// </summary>
    public sealed class Host : IDisposable
    {
        public readonly Form Form = new Form();
        public readonly NavigatorControl Control = new NavigatorControl();
        public readonly ContextMenuProvider Menus = new ContextMenuProvider();
        public readonly TreeView Tree;

        public Host()
        {
            // Fill docking gives the tree a real size, so nodes have bounds that RightClick can
            // click inside.
            Control.Dock = DockStyle.Fill;
            Form.Controls.Add(Control);
            Control.SetContextMenuProvider(Menus);
            // Showing the form creates the window handles and lays out the controls, which Bounds,
            // EnsureVisible and Send rely on.
            Form.Show();
            // Single throws if the control holds no TreeView or more than one, so a change in its
            // child controls shows up here first.
            Tree = Control.Controls.OfType<TreeView>().Single();
        }

        public void Add(IBnBusConfiguration configuration)
        {
            // No events callback is passed; tests read results from the tree alone.
            Control.AddBusConfiguration(null, configuration);
        }

        /// <summary>The node whose item is the given one, searched through the whole tree.</summary>
        public TreeNode Node(object item)
        {
            // Tags are compared by reference and the first match in depth-first order wins; null
            // is returned when no node holds the item, which tests use to assert removal.
            return All().FirstOrDefault(node => node.Tag == item);
        }

        /// <summary>Every node of the tree, depth first.</summary>
        public System.Collections.Generic.IEnumerable<TreeNode> All(TreeNodeCollection nodes = null)
        {
            // The walk is lazy, so each enumeration reads the tree as it is at that moment; a
            // parent comes before its children, as in a pre-order walk.
            return (nodes ?? Tree.Nodes).Cast<TreeNode>().SelectMany(node => new[] { node }.Concat(All(node.Nodes)));
        }

        /// <summary>Each node under the given ones as "text {icon}", indented by depth.</summary>
        public string Dump(TreeNodeCollection nodes, string indent = "")
        {
            // Each level adds two spaces, so a root "A" with child "B" gives "A {icon}\n  B
            // {icon}\n".
            return string.Concat(nodes.Cast<TreeNode>().Select(node =>
                indent + node.Text + " {" + Icon(node) + "}\n" + Dump(node.Nodes, indent + "  ")));
        }

        /// <summary>The name of the icon a node shows.</summary>
        public string Icon(TreeNode node)
        {
            // ImageIndex is turned into the key the image was added under, so this needs every
            // image in the list to have been added with a key.
            return Tree.ImageList.Images.Keys[node.ImageIndex];
        }

        /// <summary>Calls one of a control's protected methods, as a person's click or key would.</summary>
        public static void Raise(Control target, string method, params object[] args)
        {
            // Methods are matched by name and argument count only, not by parameter types, and
            // First throws when none matches; protected handlers declared on Control are found
            // through the derived tree type.
            target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.NonPublic)
                .First(m => m.Name == method && m.GetParameters().Length == args.Length).Invoke(target, args);
        }

        public string[] Roots()
        {
            return Tree.Nodes.Cast<TreeNode>().Select(node => node.Text).ToArray();
        }

        /// <summary>The nodes the tree holds as selected (CustomTreeView.SelectedNodes).</summary>
        public object[] SelectedItems()
        {
            // SelectedNodes is read by reflection and must be a List of TreeNode, or the cast
            // throws; the result is the items in the order the tree keeps them.
            return ((System.Collections.Generic.List<TreeNode>)Tree.GetType().GetProperty("SelectedNodes").GetValue(Tree))
                .Select(node => node.Tag).ToArray();
        }

        public void Select(object item)
        {
            // Setting SelectedNode goes through the tree's normal selection path; an item with no
            // node selects nothing.
            Tree.SelectedNode = Node(item);
        }

        public void Key(Keys key)
        {
            // The handler is called directly, so modifier keys are not part of the event path
            // here; use Hold to make Control.ModifierKeys report them.
            Raise(Tree, "OnKeyDown", new KeyEventArgs(key));
        }

        public void RightClick(object item)
        {
            // EnsureVisible first, so the node's bounds are on screen and the click point, one
            // pixel inside its top left corner, lands on the node.
            Node(item).EnsureVisible();
            Rectangle bounds = Node(item).Bounds;
            Raise(Tree, "OnNodeMouseClick", new TreeNodeMouseClickEventArgs(Node(item), MouseButtons.Right, 1, bounds.X + 1, bounds.Y + 1));
        }

        /// <summary>Sends a window message through the target's WndProc.</summary>
        public static void Send(Control target, int msg, int wParam)
        {
            // Reading Handle creates the window if needed, and the message goes straight to
            // WndProc without passing through the message queue.
            Raise(target, "WndProc", Message.Create(target.Handle, msg, (IntPtr)wParam, IntPtr.Zero));
        }

        /// <summary>
        /// Holds modifier keys down as X11 key presses would: Mono reads Control.ModifierKeys from
        /// its X11 keyboard's key state.
        /// </summary>
        public static void Hold(Keys modifiers)
        {
            object keyboard = typeof(Control).Assembly.GetType("System.Windows.Forms.XplatUIX11")
                .GetField("Keyboard", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            byte[] keyState = (byte[])keyboard.GetType().GetField("key_state_table", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(keyboard);
            // 0x80 marks a key as down and 0 as up; only the Shift and Control entries are
            // written, so other modifiers keep whatever state they had.
            keyState[(int)Keys.ShiftKey] = (byte)((modifiers & Keys.Shift) != 0 ? 0x80 : 0);
            keyState[(int)Keys.ControlKey] = (byte)((modifiers & Keys.Control) != 0 ? 0x80 : 0);
        }

        public void Dispose()
        {
            // Releasing the modifiers first keeps a key held by one test from changing how the
            // next test's clicks and keys are read.
            Hold(Keys.None);
            Form.Dispose();
        }
    }

    /// <summary>A configuration with one of every kind of node.</summary>
    public class Sample
    {
        public readonly BusConfiguration Configuration;
        public readonly Processor Master = new Processor("Master");
        public readonly Processor Slave = new Processor("Slave");
        public readonly Hardware Can = new Hardware("CAN HW", BusType.CAN);
        public readonly Hardware Lin = new Hardware("LIN HW", BusType.LIN);
        public readonly Controller Controller = new Controller("CAN1");
        public readonly Controller LinController = new Controller("LIN1");
        public readonly CommunicationMatrix Standard = new CommunicationMatrix("Body", "body", DataBaseType.Standard, 0);
        public readonly CommunicationMatrix Variant = new CommunicationMatrix("BodyVariant", "variant", DataBaseType.Variant, 0);
        public readonly CommunicationMatrix LinMatrix = new CommunicationMatrix("LinDb", "lin", DataBaseType.Standard, 0);
        public readonly NetworkNode Ecu = new NetworkNode("ECU1");
        public readonly NetworkNode Ecu2 = new NetworkNode("ECU2");
        public readonly CANMessage Rx = new CANMessage("Speed", 0x10, Direction.RX, MessageType.Static);
        public readonly CANMessage Tx = new CANMessage("Light", 0x20, Direction.TX, MessageType.Static);
        public readonly CANMessage Dynamic = new CANMessage("Dyn", 0x30, Direction.RXTX, MessageType.Dynamic);
        public readonly CANMessage NoEcu = new CANMessage("Free", 0x40, Direction.RX, MessageType.Static);
        public readonly LINMessage LinMessage = new LINMessage("Seat", 0x5, Direction.TX, MessageType.Static);
        public readonly PhysicalSignal Mode = new PhysicalSignal("Mode", false);
        public readonly PhysicalSignal ModeDependent = new PhysicalSignal("Depends", true);
        public readonly PhysicalSignal Plain = new PhysicalSignal("Plain", false);
        public readonly MonitoringFilter Filter = new MonitoringFilter("Filter");
        public readonly MonitoringFilter ConfigurationFilter = new MonitoringFilter("TopFilter");
        public readonly Logging Logger = new Logging("Logger");
        /// <summary>
        /// The monitor is made visible before it is added, so it has a node as soon as the tree is
        /// built.
        /// </summary>
        public readonly Monitor Monitor = new Monitor("TopMonitor") { ViewVisible = true };
        public readonly Replay Replay = new Replay("Replay");
        public readonly Gateway ControllerGateway;
        public readonly Gateway MatrixGateway;

        public Sample(string name)
        {
            Configuration = new BusConfiguration(name);
            Configuration.MonitoringFilters.Add(ConfigurationFilter);
            Configuration.Loggings.Add(new Logging("TopLogger"));
            Configuration.Monitors.Add(Monitor);
            Configuration.MasterProcessor = Master;
            Configuration.SlaveProcessors.Add(Slave);
            Master.CANHardware = Can;
            Master.LINHardware = Lin;
            Can.Controllers.Add(Controller);
            Lin.Controllers.Add(LinController);
            Can.MonitoringFilters.Add(new MonitoringFilter("HwFilter"));
            Lin.Loggings.Add(new Logging("HwLogger"));
            Controller.MonitoringFilters.Add(Filter);
            Controller.Loggings.Add(Logger);
            ((Monitor)Controller.Monitor).ViewVisible = true;
            Controller.Replays.Add(Replay);
            Controller.CommunicationMatrices.Add(Standard);
            Controller.CommunicationMatrices.Add(Variant);
            Standard.BusMessages.Add(Rx);
            Standard.BusMessages.Add(Tx);
            Standard.BusMessages.Add(Dynamic);
            Standard.BusMessages.Add(NoEcu);
            Rx.PhysicalSignals.Add(Mode);
            Rx.PhysicalSignals.Add(ModeDependent);
            Rx.PhysicalSignals.Add(Plain);
            // Mode is both in the message's signal list and set as its mode signal, next to one
            // signal built with true and one built with false.
            Rx.ModeSignal = Mode;
            Standard.NetworkNodes.Add(Ecu);
            Standard.NetworkNodes.Add(Ecu2);
            Channel channel = (Channel)Ecu.Channels.Add(new Channel("ECU1 channel"));
            channel.BusMessages.Add(Rx);
            channel.BusMessages.Add(Tx);
            channel.BusMessages.Add(Dynamic);
            // An alias of Dyn in the second ECU's channel gives the same message two places in the
            // network node layout.
            Ecu2.Channels.Add(new Channel("ECU2 channel")).BusMessages.Add(new AliasBusMessage(Dynamic));
            LinController.CommunicationMatrices.Add(LinMatrix);
            LinMatrix.BusMessages.Add(LinMessage);
            // One gateway links the controllers with no matrices and the other links a matrix on
            // each side, so both forms reach the tree.
            ControllerGateway = new Gateway("GW", new GatewayController(Controller, null), new GatewayController(LinController, null));
            MatrixGateway = new Gateway("MGW", new GatewayController(Controller, Standard), new GatewayController(LinController, LinMatrix));
            Configuration.Gateways.Add(ControllerGateway);
            Configuration.Gateways.Add(MatrixGateway);
        }
    }
}
