/*
 * Carries account details read from a server reply; string fields start empty, so a field the
 * reply leaves out isn't null.
 */
namespace DrasaVio.Launcher;

/// <summary>The account fields this launcher cares about.</summary>
public sealed class AccountInfo
{
    public long Id { get; set; }
    public string Email { get; set; } = "";
    public bool EmailVerified { get; set; }
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string Country { get; set; } = "";
    public string DateOfBirth { get; set; } = "";
    /// <summary>
    /// Null when the reply gives no height or weight, rather than zero.
    /// </summary>
    public float? HeightCm { get; set; }
    public float? WeightKg { get; set; }
    public bool HealthConsent { get; set; }
}
