/*
 * Builds two sample bus configurations and shows them in a navigator control that fills a form.
 * Main creates the control, gives it a context menu provider and both finished configurations, and
 * only then adds it to the form and runs the message loop. BuildVehicle builds the deep tree: a
 * master processor with CAN and LIN hardware, their controllers, matrices, messages, network
 * nodes, and two gateways joining the two controllers. BuildTestBench fills the
 * configuration-level collections and leaves its master processor without hardware.
 */
using System;
using System.Windows.Forms;
using torneTec.BusNavigator.Automation;
using torneTec.BusNavigator.BusConfigurationDocument;
using torneTec.BusNavigator.Internal;
using NavigatorControl = torneTec.BusNavigator.BusNavigatorControl.BusNavigatorControl;

namespace Example
{
    /// <summary>
    /// Does the host's part: a form with the navigator docked, the stand-in's menu provider, and
    /// two configurations built from the stand-in's classes.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Windows Forms needs the UI thread in a single-threaded COM apartment; without this
        /// attribute, features such as the clipboard and drag-and-drop fail.
        /// </summary>
        [STAThread]
        private static void Main()
        {
            NavigatorControl navigator = new NavigatorControl();
            // Fill makes the control take the form's whole client area and resize with it.
            navigator.Dock = DockStyle.Fill;
            navigator.SetContextMenuProvider(new ContextMenuProvider());
            navigator.AddBusConfiguration(null, BuildVehicle());
            navigator.AddBusConfiguration(null, BuildTestBench());

            Form form = new Form();
            form.Text = "Bus navigator";
            form.Width = 500;
            form.Height = 700;
            form.Controls.Add(navigator);
            // Shows the form and blocks until it is closed, so Main ends only when the window
            // does.
            Application.Run(form);
        }

        private static BusConfiguration BuildVehicle()
        {
            BusConfiguration configuration = new BusConfiguration("Vehicle");
            Processor master = new Processor("Master");
            configuration.MasterProcessor = master;
            master.CANHardware = new Hardware("CAN hardware", BusType.CAN);
            master.LINHardware = new Hardware("LIN hardware", BusType.LIN);

            // Add returns the item as IBnController, so the cast gets back the concrete Controller
            // that the following lines and the gateways at the end use.
            Controller body = (Controller)master.CANHardware.Controllers.Add(new Controller("Body CAN"));
            body.MonitoringFilters.Add(new MonitoringFilter("Body filter"));
            body.Loggings.Add(new Logging("Body logger"));
            ((Monitor)body.Monitor).ViewVisible = true;
            body.Replays.Add(new Replay("Body replay"));

            CommunicationMatrix matrix = (CommunicationMatrix)body.CommunicationMatrices.Add(new CommunicationMatrix("Body", "body", DataBaseType.Standard, 0));
            body.CommunicationMatrices.Add(new CommunicationMatrix("Body variant", "body_variant", DataBaseType.Variant, 0));
            CANMessage speed = (CANMessage)matrix.BusMessages.Add(new CANMessage("Speed", 0x100, Direction.RX, MessageType.Static));
            PhysicalSignal mode = (PhysicalSignal)speed.PhysicalSignals.Add(new PhysicalSignal("Mode", false));
            speed.PhysicalSignals.Add(new PhysicalSignal("Wheel speed", true));
            // The mode signal is set after it has been added, so it refers to one of this
            // message's own signals.
            speed.ModeSignal = mode;
            CANMessage lights = (CANMessage)matrix.BusMessages.Add(new CANMessage("Lights", 0x200, Direction.TX, MessageType.Static));
            lights.PhysicalSignals.Add(new PhysicalSignal("Head light", false));
            CANMessage status = (CANMessage)matrix.BusMessages.Add(new CANMessage("Status", 0x300, Direction.RXTX, MessageType.Dynamic));
            // This message is put on no network node's channel, so no node holds it.
            matrix.BusMessages.Add(new CANMessage("Diagnosis", 0x7DF, Direction.RX, MessageType.Static));

            NetworkNode engine = (NetworkNode)matrix.NetworkNodes.Add(new NetworkNode("Engine ECU"));
            IBnChannel engineChannel = engine.Channels.Add(new Channel("Engine channel"));
            // The same message instances stay in the matrix's BusMessages as well, so each one
            // sits in two collections at once.
            engineChannel.BusMessages.Add(speed);
            engineChannel.BusMessages.Add(status);
            NetworkNode dashboard = (NetworkNode)matrix.NetworkNodes.Add(new NetworkNode("Dashboard ECU"));
            IBnChannel dashboardChannel = dashboard.Channels.Add(new Channel("Dashboard channel"));
            dashboardChannel.BusMessages.Add(lights);
            // The dashboard holds the status message through an alias that wraps the same
            // CANMessage, so the two nodes hold different objects for one message.
            dashboardChannel.BusMessages.Add(new AliasBusMessage(status));

            Controller seats = (Controller)master.LINHardware.Controllers.Add(new Controller("Seats LIN"));
            CommunicationMatrix seatMatrix = (CommunicationMatrix)seats.CommunicationMatrices.Add(new CommunicationMatrix("Seats", "seats", DataBaseType.Standard, 0));
            seatMatrix.BusMessages.Add(new LINMessage("Seat position", 0x12, Direction.TX, MessageType.Static));

            // Null as each side's matrix makes this a gateway between the two controllers alone.
            configuration.Gateways.Add(new Gateway("Body-Seats", new GatewayController(body, null), new GatewayController(seats, null)));
            // This gateway names a matrix on each side: the body matrix and the seat matrix.
            configuration.Gateways.Add(new Gateway("Routing", new GatewayController(body, matrix), new GatewayController(seats, seatMatrix)));
            return configuration;
        }

        private static BusConfiguration BuildTestBench()
        {
            BusConfiguration configuration = new BusConfiguration("Test bench");
            // No CAN or LIN hardware is assigned, so both hardware properties of this processor
            // stay null.
            configuration.MasterProcessor = new Processor("Bench master");
            configuration.SlaveProcessors.Add(new Processor("Bench slave"));
            configuration.MonitoringFilters.Add(new MonitoringFilter("Bench filter"));
            configuration.Loggings.Add(new Logging("Bench logger"));
            // The object initializer sets ViewVisible after the constructor has run.
            configuration.Monitors.Add(new Monitor("Bench monitor") { ViewVisible = true });
            return configuration;
        }
    }
}
