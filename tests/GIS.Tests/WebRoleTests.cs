/*
 * Posts the page's hidden ASP.NET fields back with only the Submit button set, and expects the
 * message for a missing file.
 */
using System.Collections.Specialized;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace GISWebRole.Tests
{
    // Needs the web host (npm run web) on 127.0.0.1:8080.
    public class WebRoleTests
    {
        [Fact]
        public void JobPageInTheMasterPageSaysSoWhenAFileIsMissing()
        {
            WebClient web = new WebClient { BaseAddress = "http://127.0.0.1:8080/" };
            string page = web.DownloadString("");
            Assert.Contains(">Home</a>", page);

            var form = new NameValueCollection { { "ctl00$MainContent$Submit", "Submit" } };
            // Copies __VIEWSTATE and the other hidden "__" fields from the page into the postback.
            foreach (Match hidden in Regex.Matches(page, "name=\"(__\\w+)\" id=\"\\1\" value=\"([^\"]*)"))
                form.Add(hidden.Groups[1].Value, hidden.Groups[2].Value);
            page = System.Text.Encoding.UTF8.GetString(web.UploadValues("Default.aspx", form));
            Assert.Contains("Choose both a base layer and an overlay layer.", page);
        }
    }
}
