using RelayClient.Models;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace RelayClient.Models;

/// <summary>
/// Base contract for all WebSocket frames.
/// </summary>
public class BaseFrame
{
    /// <summary>
    /// Type of the frame (handshake, heartbeat, business, ack).
    /// </summary>
    [Required(ErrorMessage = "Type is required")]
    [RegularExpression("^(handshake|handshake_ack|heartbeat|business|ack)$",
        ErrorMessage = "Invalid frame type")]
    public string Type { get; set; } = default!;

    /// <summary>
    /// Optional correlation ID for request/response matching.
    /// </summary>
    [MaxLength(100)]
    public string? CorrelationId { get; set; }

    /// <summary>
    /// Unique identifier of the windows client.
    /// </summary>
    [MaxLength(25)]
    public string? WinClientId { get; set; }

    /// <summary>
    /// Unique identifier of the structure managed by the windows client.
    /// </summary>
    [MaxLength(25)]
    public string? StructureId { get; set; }

    /// <summary>
    /// Optional polymorphic payload.
    /// </summary>
    public DataStreamMessage? RawPayload { get; set; }

    /// <summary>
    /// Validate the frame before sending it on the bastion.
    /// </summary>
    /// <param name="errors"></param>
    /// <returns>Bool with true if is valid</returns>
    public bool IsValid(out List<string> errors)
    {
        errors = new List<string>();

        if (string.IsNullOrWhiteSpace(Type))
        {
            errors.Add("Type cannot be empty");
        }

        // Heartbeat and handshake frames can be sent with a null RawPayload.
        if (Type == "business" && RawPayload == null)
        {
            errors.Add("Business frames must have a payload");
        }

        return errors.Count == 0;
    }
}
