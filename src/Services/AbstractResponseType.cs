/*
 * Outcome of a service call; NeverTried is -1, so the default, 0, means NetworkError.
 */
namespace MiniReader.Services
{
    public enum AbstractResponseType
    {
        NeverTried = -1,
        NetworkError = 0,
        SoapError = 1,
        Successful = 2
    }
}
