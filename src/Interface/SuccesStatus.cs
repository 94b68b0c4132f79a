/*
 * Outcome of a match run, stored as ImageMatchStatus and passed with each added match.
 */
namespace Rendario.ImageProcessing.Interface
{
    public enum SuccesStatus
    {
        Found, NotFound, Failed, TooManyFound
    }
}
