/*
 * Creates a fresh EwfConnector on each call, typed only as IEwfConnector.
 */
namespace Miletia.EwfNet
{
    public static class EwfConnectorFactory
    {
        public static IEwfConnector GetEwfConnector()
        {
            return new EwfConnector();
        }
    }
}
