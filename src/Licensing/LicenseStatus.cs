namespace CadDash.Licensing
{
    public enum LicenseStatus
    {
        Unknown,
        Valid,
        TrialActive,
        TrialExpired,
        Expired,
        Invalid,
        NotActivated
    }
}
