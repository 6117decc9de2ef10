/*
 * Tests an HRESULT status: zero or positive means success, negative means failure.
 */
namespace Cyteza.Ets4.Setup
{
    internal class Hresult
    {
        public static bool Succeeded(int status)
        {
            return (status >= 0);
        }
    }
}
