/*
 * Text properties start as empty strings rather than null, so a fresh instance whose fields were
 * never set reads them as empty.
 */
namespace AudioBridge.Core.Models
{
    /// <summary>
    /// Representa el contenido del archivo de licencia.
    /// </summary>
    public sealed class LicenseFile
    {
        public string Product    { get; set; } = string.Empty;
        public string LicensedTo { get; set; } = string.Empty;
        public string ValidUntil { get; set; } = string.Empty;
        /// <summary>
        /// Seats has no initializer, so it reads as zero until assigned.
        /// </summary>
        public int    Seats      { get; set; }
        public string Issued     { get; set; } = string.Empty;
        public string Issuer     { get; set; } = string.Empty;
        public string Signature  { get; set; } = string.Empty;
    }
}
