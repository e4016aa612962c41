/*
 * Defines the states a preference tweak can report: applied, not applied, partial, not applicable,
 * unknown.
 */
using System.Security.Principal;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MyWinPref
{
    public enum TweakState
    {
        Applied,
        NotApplied,
        Partial,
        NotApplicable,
        Unknown
    }
}
