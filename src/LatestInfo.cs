/*
 * Holds the latest-version marker read from JSON through DataContract serialization. The
 * DataMember names, not the property names, are the JSON keys, so a property can be renamed
 * without changing the format.
 */
using System.Runtime.Serialization;

namespace Imiji
{
    /// <summary>
    /// 최신 버전 표식(JSON) — version·size·sha256·date.
    /// setupSize/setupSha256은 권장 설치 파일의 크기·SHA-256이다.
    /// </summary>
    [DataContract]
    internal sealed class LatestInfo
    {
        [DataMember(Name = "version")] public string Version { get; set; }
        [DataMember(Name = "size")] public long Size { get; set; }
        [DataMember(Name = "sha256")] public string Sha256 { get; set; }
        [DataMember(Name = "date")] public string Date { get; set; }
        [DataMember(Name = "setupSize")] public long SetupSize { get; set; }
        [DataMember(Name = "setupSha256")] public string SetupSha256 { get; set; }
    }
}
