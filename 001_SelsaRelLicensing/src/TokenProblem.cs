/*
 * Lists the results of checking an imported or pasted token.
 */
namespace SelsaRel.Licensing;

using System.Text.Json;


/// <summary>What the offline path did with an imported/pasted token.</summary>
internal enum TokenProblem
{
    None,
    Malformed,
    UnknownKey,
    BadSignature,
}
