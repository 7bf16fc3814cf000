/*
 * Payload carried inside a frame: session, device and type fields, plus optional raw bytes or
 * text. Type defaults to "text". PayloadSize is a plain settable value that is not derived from
 * Data.
 */
using RelayClient.Models;
using System;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace RelayClient.Models
{
    public class DataStreamMessage
    {
        public string Session_Id { get; set; } = default!;

        public string DeviceId { get; set; } = default!;


        public string DeviceType { get; set; } = default!;

        public string Type { get; set; } = "text";

        public int PayloadSize { get; set; }

        public byte[]? Data { get; set; }

        public string? Message { get; set; }

    }
}
