/*
 * An invalid-operation exception exposing a QuotaDecision through a read-only property.
 */
using Microsoft.Playwright;
using System.Net.Mail;
using System.Text.Json;

namespace RealtorAuto.Core;

public sealed class QuotaException : InvalidOperationException
{
    public QuotaException(QuotaDecision decision) : base(decision.Reason) => Decision = decision;
    public QuotaDecision Decision { get; }
}
