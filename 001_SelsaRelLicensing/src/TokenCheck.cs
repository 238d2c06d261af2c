/*
 * The outcome of verifying a token: a problem code plus, when valid, the claims. IsValid is true
 * only when there is no problem.
 */
namespace SelsaRel.Licensing;

/// <summary>Result of offline token verification: either usable claims or exactly one explanation.</summary>
internal sealed record TokenCheck(TokenProblem Problem, LicenceClaims? Claims)
{
    public bool IsValid => Problem == TokenProblem.None;
}
