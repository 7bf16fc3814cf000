/*
 * Converts between an IP address and port pair and a single "ip:port" text key, and back, checking
 * both parts the same way in each direction. Bad input raises FormatException, except an empty
 * device ID in ParseDeviceId, which raises ArgumentException.
 */
using System;
using System.Net;

namespace RelayClient.Connection.Helper
{
    public static class TcpHelper
    {
        public static string BuildDeviceId(string ip, int port)
        {
            if (string.IsNullOrWhiteSpace(ip))
            {
                throw new FormatException("IP is missing");
            }

            if (!IPAddress.TryParse(ip, out var ipObj))
            {
                throw new FormatException($"Invalid IP address: '{ip}'");
            }

            if (port < 1 || port > 65535)
            {
                throw new FormatException($"Invalid port: '{port}'. Must be between 1 and 65535");
            }

            return $"{ipObj}:{port}";
        }

        public static (string Ip, int Port) ParseDeviceId(string deviceId)
        {
            if (string.IsNullOrWhiteSpace(deviceId))
                throw new ArgumentException("Device ID cannot be null or empty");

            // Exactly one colon is accepted; text with no colon or with several colons fails the
            // length check below.
            var parts = deviceId.Split(':');

            if (parts.Length != 2)
                throw new FormatException($"Invalid device ID format: '{deviceId}'");

            string ip = parts[0].Trim();
            string portStr = parts[1].Trim();

            if (string.IsNullOrWhiteSpace(ip))
            {
                throw new FormatException("IP is missing");
            }

            if (!IPAddress.TryParse(ip, out var ipObj))
            {
                throw new FormatException($"Invalid IP address: '{ip}'");
            }

            if (!int.TryParse(portStr, out int port) || port < 1 || port > 65535)
            {
                throw new FormatException($"Invalid port: '{portStr}'. Must be between 1 and 65535");
            }

            return (ipObj.ToString(), port);
        }
    }
}
