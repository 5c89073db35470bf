using System;

namespace NorvaDex.App.Models;

/// <summary>
/// One family member: the member's UserId, email, JoinedAt timestamp and whether the
/// member is paused.
/// </summary>
public record FamilyMemberEntry(
    Guid UserId,
    string Email,
    DateTimeOffset JoinedAt,
    bool IsPaused);
