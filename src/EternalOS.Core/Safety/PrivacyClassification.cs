/*
 * Grades data privacy by number, from Public (0) to Prohibited (4).
 */
namespace EternalOS.Core.Safety;

public enum PrivacyClassification
{
    Public = 0,
    SystemMetadata = 1,
    PotentiallySensitive = 2,
    Sensitive = 3,
    Prohibited = 4,
}
