/*
 * Reports success for zero or positive HRESULT-style status codes.
 */
namespace ConnectBA
{
    static class Hresult
    {
        public static bool Succeeded(int status)
        {
            return status >= 0;
        }
    }
}
