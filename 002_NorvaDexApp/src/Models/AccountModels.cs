/*
 * Positional records that carry account data (family sharing status, two-factor method, TOTP setup
 * values, and support ticket replies and attachments), each with value-based equality.
 */
using System;
using System.Collections.Generic;

namespace NorvaDex.App.Models
{
    /// <summary>
    /// IsPaused is the only optional parameter and defaults to false, so callers that omit it get
    /// an unpaused status.
    /// </summary>
    public record FamilyStatusResponse(
        bool IsOwner,
        string? JoinCode,
        int MaxMembers,
        List<FamilyMemberEntry> Members,
        bool IsMember,
        string? OwnerEmail,
        bool IsPaused = false);

    public record TwoFactorStatusResponse(string? Method);

    public record TotpSetupResponse(string? Secret, string? OtpAuthUri);

    public record TicketReplyDto(Guid Id, string? AuthorEmail, bool IsFromSupport, string? Message, DateTimeOffset CreatedAt);

    public record TicketAttachmentDto(Guid Id, string? FileName, string? ContentType, long SizeBytes, string? UploadedByEmail, DateTimeOffset CreatedAt);
}
