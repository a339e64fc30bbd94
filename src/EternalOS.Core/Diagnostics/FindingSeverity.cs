/*
 * Grades a finding's severity by number, from Information (0) to Error (2).
 */
namespace EternalOS.Core.Diagnostics;

public enum FindingSeverity
{
    Information = 0,
    Warning = 1,
    Error = 2,
}
