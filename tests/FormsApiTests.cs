using System.IO;
using System.Net;
using Xunit;

namespace IFormDataSaver.Tests
{
    public class FormsApiTests
    {
        [Fact]
        public void GetsATokenThatTheServerAcceptsFromEachServer()
        {
            // With the settings' URLs the prod claims encode with two '=' of padding, which the JWT must not keep.
            iFormBuilderV60 builder = new iFormBuilderV60();

            builder.GetDradaNoAccessToken();
            string devToken = builder.AccessToken;
            // This call overwrites AccessToken, so the first token is saved beforehand.
            builder.GetGalmevikAccessToken();

            Assert.NotEqual(devToken, builder.AccessToken);
            Assert.Contains("\"id\":1001", GetRecord("localhost:8444", devToken));
            Assert.Contains("\"id\":1001", GetRecord("localhost:8443", builder.AccessToken));
        }

        static string GetRecord(string server, string token)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("https://" + server + "/exzact/api/v60/profiles/2/pages/23/records/1001");
            request.Headers.Add("Authorization", "Bearer " + token);
            // GetResponse throws a WebException on an error status, so a rejected token fails the
            // test here.
            using (WebResponse response = request.GetResponse())
            {
                return new StreamReader(response.GetResponseStream()).ReadToEnd();
            }
        }
    }
}
