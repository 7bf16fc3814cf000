/*
 * Immutable holder of a structure ID, a client ID and a correlation ID. The constructor takes the
 * structure ID first, before the client ID.
 */
using RelayClient.Models;

namespace RelayClient.Models
{
    public class ClientContext
    {
        public string WinClientId { get; }
        public string StructureId { get; }
        public string CorelationID { get; }

        public ClientContext(string structureId, string winClientId, string correlationId)
        {
            WinClientId = winClientId;
            StructureId = structureId;
            CorelationID = correlationId;
        }
    }
}
