/*
 * Declares immutable positional records: one holds a support ticket with its replies and
 * attachments, the other holds a user account row.
 */
using System.Text.Json.Serialization;

namespace NorvaDex.App.Models;

/// <summary>
/// Replies and Attachments are mutable lists, so record equality compares them by reference rather
/// than by content.
/// </summary>
public record TicketDto(
    Guid Id,
    string UserEmail,
    string Subject,
    string Message,
    string Status,
    DateTimeOffset CreatedAt,
    DateTimeOffset? UserLastReadAt,
    DateTimeOffset? SupportLastReadAt,
    List<TicketReplyDto> Replies,
    List<TicketAttachmentDto> Attachments);

/// <summary>
/// BalanceCents is a whole number of cents, so 1250 means 12.50.
/// </summary>
public record AdminUserRow(
    Guid Id,
    string Email,
    string FirstName,
    string LastName,
    string Tier,
    string Role,
    bool IsSuspended,
    string SuspendedReason,
    string StripeCustomerId,
    DateTimeOffset CreatedAt,
    int BalanceCents,
    DateTimeOffset? LastLoginAt,
    string LastLoginIp);
