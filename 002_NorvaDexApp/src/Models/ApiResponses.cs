/*
 * Declares positional records for ad settings, console proxy status with its IP whitelist, and
 * device security eligibility; each gets value equality and a generated constructor.
 */
using System;
using System.Collections.Generic;

namespace NorvaDex.App.Models;

/// <summary>
/// Pairs a global enable flag and test-mode flag with per-placement unit id strings, some with
/// numbered alternates; nothing here checks any id is set.
/// </summary>
public record AdsConfigResponse(
    bool Enabled,
    bool AdTestMode,
    string AdSensePublisherId,
    string AdSenseSlotId,
    string AdMobBannerUnitId,
    string AdMobServersBannerUnitId,
    string AdMobServersBannerUnitId2,
    string AdMobServersBannerUnitId3,
    string AdMobAccountBannerUnitId,
    string AdMobAccountBannerUnitId2,
    string AdMobAccountBannerUnitId3,
    string AdMobSupportBannerUnitId,
    string AdMobSupportBannerUnitId2,
    string AdMobConnectGateUnitId,
    string AdMobConnectGateUnitId2,
    string AdMobConnectGateUnitId3,
    string AdMobLoginBannerUnitId,
    string AdMobLoginBannerUnitId2,
    string HouseAdUrl);

/// <summary>
/// Each IP address string carries the offset-aware time its whitelist entry expires.
/// </summary>
public record ProxyWhitelistEntry(string IpAddress, DateTimeOffset ExpiresAt);

/// <summary>
/// ActiveWhitelist is a mutable List, so its entries can change after the record is built.
/// </summary>
public record ConsoleProxyStatusResponse(
    bool Eligible,
    string Host,
    int Port,
    string Username,
    List<ProxyWhitelistEntry> ActiveWhitelist);

/// <summary>
/// Holds a single eligibility flag.
/// </summary>
public record DeviceSecurityStatusResponse(bool Eligible);
