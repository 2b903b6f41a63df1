// Stand-in for the supporter-check server, which can't be had: CheckAsync answers that the address
// belongs to no supporter, like any billing stand-in, so the supporter check stays in force.
// IsPlausibleEmail is the real local check that runs before any request.
using System.Net.Mail;
using BrideZo.Core;

namespace BrideZo.App.Views;

public static class DonorCheck
{
    /// <summary>One address with a local part and a dotted domain, nothing around it.</summary>
    public static bool IsPlausibleEmail(string email) =>
        MailAddress.TryCreate(email, out var address) && address.Address == email
        && address.Host.Contains('.') && !address.Host.StartsWith('.') && !address.Host.EndsWith('.');

    public static Task<SupporterCheckResult> CheckAsync(string email) =>
        Task.FromResult(SupporterCheckResult.NotSupporter);
}
