/*
 * Immutable records carry GitHub device-code sign-in, user-session and repository data, and two
 * instances compare equal when all their fields match.
 */
using System;

namespace LanveLin.Core;

/// <summary>
/// Expiry and interval are whole-second counts held as int, not TimeSpan values.
/// </summary>
public sealed record SyrinexGitHubDeviceCode(string DeviceCode, string UserCode, Uri VerificationUri, int ExpiresInSeconds, int IntervalSeconds);

/// <summary>
/// ExpiresUtc is nullable, so a session can carry no expiry time.
/// </summary>
public sealed record SyrinexGitHubUserSession(string Login, long UserId, DateTimeOffset? ExpiresUtc, string TokenReference);

public sealed record SyrinexGitHubRepository(long Id, string FullName, bool Private, Uri HtmlUrl, string DefaultBranch);
