/*
 * Carries only a token string.
 */
namespace ConnectBA.Models
{
    public class UnenrollTokenReply
    {
        public string Token;
    }
}
