/*
 * The cloud's login answer: an access and refresh token pair and the logged-in user's UID.
 */
namespace Milavo.Offline.Services.CloudClient.Models
{
    public class LoginResponse
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public LoginUser LoginUser { get; set; }
    }

    public class LoginUser
    {
        public Guid UID { get; set; }
    }
}
