/*
 * Lists the results a licence check can report, from None to OtherMachine.
 */
namespace SelsaRel.Licensing;

using System.Text.Json;


internal enum LicenceProblem
{
    None,
    /// <summary>Does not parse, or has an unknown type.</summary>
    Malformed,
    UnknownKey,
    BadSignature,
    OtherProduct,
    OtherMachine,
}
