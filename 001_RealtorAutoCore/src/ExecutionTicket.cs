namespace RealtorAuto.Core;

/// <summary>Execution permission token with its expiry and member status.</summary>
public sealed record ExecutionTicket(string Token, DateTimeOffset ExpiresAt, MemberStatus Member);
