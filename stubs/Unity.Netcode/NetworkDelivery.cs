// Stand-in for Netcode for GameObjects' NetworkDelivery (netcode stand-in). The loopback TCP transport
// delivers everything reliably and in order, so the value is accepted and otherwise unused.
namespace Unity.Netcode
{
    public enum NetworkDelivery
    {
        ReliableSequenced,
        ReliableFragmentedSequenced,
    }
}
