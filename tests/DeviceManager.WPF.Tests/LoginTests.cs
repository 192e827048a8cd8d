using DeviceManager.WPF.Entities.User;
using Newtonsoft.Json;
using Xunit;

namespace DeviceManager.WPF.Tests
{
    public class LoginTests
    {
        [Fact]
        public void PortalLoginAnswerBecomesTheSessionUser()
        {
            // Read as the Login window reads the portal's answer.
            string answer = "{\"UserID\":42,\"IsLoggedOn\":true,\"FirstName\":\"Ann\",\"LastName\":\"Lee\",\"EmailAddress\":\"ann@example.com\",\"Company\":{\"CompanyID\":1,\"Name\":\"Workshop\",\"CompanyTypeID\":4}}";

            User user = JsonConvert.DeserializeObject<User>(answer);

            Assert.True(user.IsLoggedOn);
            Assert.Equal(42, user.UserID);
            Assert.Equal("Workshop", user.Company.Name);
            Assert.Equal(UserStatus.Active, user.UserStatus);
        }
    }
}
