/*
 * Plain data record for one registered credential provider, filled by
 * CredentialProviderInfoCollector from registry values and file version details. Fields that could
 * not be read stay null or false.
 */
namespace ZenveLin.Models
{
    public class CredentialProviderInfo
    {
        public string ClassId { get; set; }
        public string ProgramId { get; set; }
        public bool Disabled { get; set; }
        public string InProcComServerFilename { get; set; }

        public string AssemblyId { get; set; }
        public string ClassName { get; set; }
        public string Codebase { get; set; }
        public string RuntimeVersion { get; set; }
        public string ThreadingModel { get; set; }

        public bool IncludedAtTimeOfFiltering { get; set; }
        public bool AllowedAtTimeOfFiltering { get; set; }
        public string[] VersionInfoData { get; set; }
    }
}
