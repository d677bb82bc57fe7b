/*
 * Classifies a connection as publisher or client, with zero meaning undetermined.
 */
namespace PRINEVO.Network
{
    public enum ConnectionType
    {
        Undetermined = 0,
        Publisher,
        Client,
    }
}
