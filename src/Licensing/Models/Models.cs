using System;

namespace CadDash.Licensing.Models
{
    /// <summary>
    /// The relay's replies, read with camel-case names.
    /// </summary>
    public class ActivateResponse
    {
        public LicenseInstance Instance { get; set; }
    }

    public class LicenseInstance
    {
        public string Id { get; set; }
    }

    public class ValidateResponse
    {
        public string Status { get; set; }
        public string Key { get; set; }
        public DateTime? ExpiresAt { get; set; }
    }

    public class ErrorResponse
    {
        public string Message { get; set; }
        public string Error { get; set; }
    }
}
