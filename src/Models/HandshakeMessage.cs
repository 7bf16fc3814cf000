/*
 * JSON shape of the handshake; Type defaults to "handshake", and the ID and version fields may
 * stay null.
 */
using System;

namespace RelayClient.Models
{
    public class HandshakeMessage
    {
        public string Type { get; set; } = "handshake";

        public string? WinClientId { get; set; }

        public string? StructureId { get; set; }

        public string? Version { get; set; }
    }

}
