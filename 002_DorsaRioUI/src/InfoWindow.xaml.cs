/*
 * Defines three severity levels: Information, Warning and Error, valued zero through two.
 */
using System.Windows;

namespace DorsaRio.UI;

public enum InfoSeverity
{
    Information,
    Warning,
    Error
}
