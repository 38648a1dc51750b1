// Stand-in for the host program's automation enums; the real host is not part of this project.
namespace torneTec.BusNavigator.Automation
{
    public enum DataBaseType { Standard, Variant, Network }

    public enum BusType { CAN, LIN }

    public enum ProtocolType { CAN, LIN }

    /// <summary>The RX filter shows SEND messages, the TX filter RECEIVE messages; BOTH shows all.</summary>
    public enum Direction { RX, TX, RXTX, SEND = TX, RECEIVE = RX, BOTH = RXTX }

    /// <summary>RXTX shows both directions, as All does.</summary>
    public enum VisualizationFilter { All, RX, TX, RXTX = All }

    /// <summary>Application bus messages are the dynamic ones.</summary>
    public enum MessageType { Static, Dynamic, DynamicPDUPackage, ECUState, ApplicationBusMessage = Dynamic }
}
