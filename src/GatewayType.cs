namespace torneTec.BusNavigator.BusNavigatorControl
{
    /// <summary>
    /// This is for checking which gateway it is (Controller gateway or MainBlock gateway)
    /// </summary>
    public enum GatewayType
    {
        /// <summary>
        /// Default value, used when no gateway applies.
        /// </summary>
        Invalid,
        /// <summary>
        /// Controller gateway case (used to show gateway in main tree).
        /// This is used to detect the main configuration document of the selected controller
        /// </summary>
        Controller_Gateway,
        /// <summary>
        /// MainBlock gateway case, used to show gateway messages in block message tree.
        /// This is used to detect the main configuration document of the selected block.
        /// </summary>
        MainBlock_Gateway
    }
}
