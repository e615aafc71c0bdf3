namespace Miletia.FbwfNet {
    public static class FbwfConnectorFactory {
        /// <summary>
        /// Returns a new connector on each call, so callers depend only on the interface.
        /// </summary>
        public static IFbwfConnector GetFbwfConnector() {
            return new FbwfConnector();
        }
    }
}
