/*
 * Exercises the web part end to end over HTTP against a running site. Each test fetches a rendered
 * page, either the default page or Settings.aspx with query-string settings and a temporary cache
 * file of its own, and checks its markup by substring and regex. Expected user names come from the
 * directory's LDIF seed file, so the assertions follow whatever names it lists, in order. Callback
 * tests replay a page's hidden form fields in a POST to Default.aspx, so the page must be fetched
 * first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using Xunit;

namespace TelvoZo.Tests
{
    // The part as the example host runs it: pages served by fastcgi-mono-server4 behind nginx, slapd as the directory.
    public class TelvoZoTests
    {
        private const string _site = "http://127.0.0.1:8080/";
        private static readonly HttpClient _http = new HttpClient();
        /// <summary>
        /// Keeps the text after the six-character "name: " prefix of matching LDIF lines, in file
        /// order; the indexes 0, 2, 3 and 4 used by the tests rely on that order.
        /// </summary>
        private static readonly string[] _users = File.ReadLines(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/ldap/users.ldif"))
            .Where(l => l.StartsWith("name: ")).Select(l => l.Substring(6)).ToArray();

        private static string Get(string url)
        {
            // Blocks with .Result, so a non-success status throws (wrapped in an
            // AggregateException) and fails the test.
            return _http.GetStringAsync(_site + url).Result;
        }

        // the test page with these settings and a cache file of its own
        private static string Part(string query, string xml = null)
        {
            // A new GUID per call gives each page its own cache path, so cache state never carries
            // between tests; when xml is null no file is written and the part starts without a
            // cache.
            string file = Path.Combine(Path.GetTempPath(), "telvozo-" + Guid.NewGuid().ToString("N") + ".xml");
            if (xml != null) { File.WriteAllText(file, xml); }
            return Get("Settings.aspx?xmllink=" + file + (query.Length > 0 ? "&" + query : ""));
        }

        // posts the page's form as a browser's callback does
        private static string Callback(string page, string param)
        {
            // The pattern needs attributes in the exact order name, id, value; every hidden input
            // it finds is posted back so the request matches that page.
            Dictionary<string, string> form = Regex.Matches(page, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]+\" value=\"([^\"]*)\"")
                .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
            // __CALLBACKID names the handling control and __CALLBACKPARAM carries its argument: an
            // option value for a card, or "T" for the tree.
            form["__CALLBACKID"] = "Directory1"; form["__CALLBACKPARAM"] = param;
            return _http.PostAsync(_site + "Default.aspx", new FormUrlEncodedContent(form)).Result.Content.ReadAsStringAsync().Result;
        }

        private static string Between(string s, string from, string to)
        {
            int i = s.IndexOf(from);
            Assert.True(i >= 0, "no " + from);
            // Returns text from the start of from up to, but excluding, the first to after it; if
            // to is missing, IndexOf gives -1 and Substring throws on the negative length.
            return s.Substring(i, s.IndexOf(to, i) - i);
        }

        /// <summary>
        /// Tests pass the current UTC time in "u" format for a fresh cache, and a year-2000 stamp
        /// for an expired one.
        /// </summary>
        private static string Cache(string stamp, string name)
        {
            return "<TelvoZo Version=\"1.0\" DateTime=\"" + stamp + "\"><LorlatroRows><LorlatroRow id=\"0\"><title>Tester</title>"
                + "<department>QA</department><name>" + name + "</name></LorlatroRow></LorlatroRows></TelvoZo>";
        }

        [Fact]
        public void PageShowsEveryUserInListTreeAndCard()
        {
            string page = Get("");
            string list = Between(page, "<select", "</select>");
            string tree = Between(page, "class=\"telvozoTreeView\"", "id=\"alxdinfo\"");
            // Pins the seed count at five so that index 4 below is valid.
            Assert.Equal(5, _users.Length);
            foreach (string u in _users)
            {
                Assert.Contains(">" + u + "</option>", list);
                Assert.Contains(">" + u + "</a>", tree);
            }
            // With no default contact set, the card shows the first seed user.
            Assert.Contains("<td>" + _users[0] + "</td>", Between(page, "id=\"alxdinfo\"", "telvozoStatusbar"));
            Assert.Contains("Updated at ", Between(page, "telvozoStatusbar", "</td>"));
        }

        [Fact]
        public void CallbackReturnsAnotherContactsCard()
        {
            string page = Get("");
            // Takes the option value of the third seed user; a card callback answers "0|" followed
            // by the card table.
            string id = Regex.Match(page, "<option value=\"(\\d+)\">" + _users[2] + "<").Groups[1].Value;
            string card = Callback(page, id);
            Assert.StartsWith("0|<table>", card);
            Assert.Contains("<td>" + _users[2] + "</td>", card);
            Assert.DoesNotContain(_users[0], card);
        }

        [Fact]
        public void CallbackTReturnsTreeClientIdAndTree()
        {
            string page = Get("");
            string tree = Callback(page, "T");
            // For "T" the answer is "0|", the tree's client id, "|", then the tree markup.
            Assert.StartsWith("0|Directory1_ctl05|", tree);
            Assert.Contains("id=\"Directory1_ctl05\" class=\"telvozoTreeView\"", tree);
            Assert.Contains(">" + _users[4] + "</a>", tree);
        }

        [Fact]
        public void StylesheetInHeadAndPanelTreeheightHigh()
        {
            string page = Part("treeheight=150");
            Assert.Contains("<link rel=\"stylesheet\" type=\"text/css\" href=\"/TelvoZo/TelvoZo.css\" />", Between(page, "<head>", "</head>"));
            Assert.Contains("class=\"telvozoPanel\" style=\"height:150px;overflow:auto;\"", page);
        }

        [Fact]
        public void SearchBoxAndListCallInvokeMethod()
        {
            string page = Get("");
            Assert.Contains("id=\"alxdsearchcontrol\" onkeyup=\"javascript:SearchMethod()\"", page);
            Assert.Contains("id=\"alxdselectcontrol\" onchange=\"javascript:InvokeMethod(this.options[this.selectedIndex].value,", page);
            Assert.Contains("function SearchMethod()", page);
            Assert.Contains("{window.WebForm_DoCallback('Directory1',argVal,OnCallComplete,ctxVal,null,true)}", page);
        }

        [Fact]
        public void CacheFreshIsUsedExpiredIsReplaced()
        {
            Assert.Contains(">Zed Fresh</option>", Part("", Cache(DateTime.UtcNow.ToString("u"), "Zed Fresh")));
            // An expired cache is rebuilt from the directory, so its name disappears and the seed
            // users appear instead.
            string page = Part("", Cache("2000-01-01 00:00:00Z", "Zed Old"));
            Assert.DoesNotContain("Zed Old", page);
            Assert.Contains(">" + _users[0] + "</option>", page);
        }

        [Fact]
        public void CacheWithoutDirectory()
        {
            // With qrypath set to this address the query fails, so without a cache the page shows
            // the error and no list, while even an expired cache is still shown.
            const string closed = "qrypath=LDAP://localhost:3891/DC=home,DC=local";
            string page = Part(closed);
            Assert.Contains("<span>Query is failed with error message: ", page);
            Assert.DoesNotContain("class=\"telvozoSelect\"", page);
            Assert.Contains(">Zed Old</option>", Part(closed, Cache("2000-01-01 00:00:00Z", "Zed Old")));
        }

        [Fact]
        public void SettingWithSpaceOrEmptyShowsSorry()
        {
            // %20 puts a space in the filter, which the part rejects with its own message; an
            // empty qrykeys gets a different one.
            string page = Part("qryfilter=(title=*)%20(objectClass=user)");
            Assert.Contains("<span>Sorry, query filter contains a space. This is unacceptable.</span>", page);
            Assert.DoesNotContain("class=\"telvozoSelect\"", page);
            Assert.Contains("<span>Sorry, query keys is absent.</span>", Part("qrykeys="));
        }

        [Fact]
        public void DefcontactNameOrMeShowsThatCard()
        {
            // defcontact=Volk is expected to pick the fourth seed user, both shown in the card and
            // preselected; "[me]" uses the current user's name from the site's appSettings.
            string page = Part("defcontact=Volk");
            Assert.Contains("<td>" + _users[3] + "</td>", Between(page, "id=\"alxdinfo\"", "telvozoStatusbar"));
            Assert.Matches("<option selected=\"selected\" value=\"\\d+\">" + _users[3] + "<", page);
            Assert.Contains("<td>Olga Sokolova</td>", Between(Part("defcontact=[me]"), "id=\"alxdinfo\"", "telvozoStatusbar"));
        }

        [Theory]
        [InlineData("Right2Left", "telvozoWContact", "align=\"right\"><table class=\"telvozoWTree\"")]
        [InlineData("Top2Bottom", "telvozoWTree", "align=\"center\"><table class=\"telvozoWContact\"")]
        [InlineData("Bottom2Top", "telvozoWContact", "align=\"center\"><table class=\"telvozoWTree\"")]
        public void OrientationPlacesTreeAndCard(string orient, string first, string second)
        {
            string page = Part("cntorient=" + orient);
            // Placement is checked by order: the first table class must appear before the second's
            // alignment-and-table snippet.
            int i = page.IndexOf(second);
            Assert.True(i > 0, second);
            Assert.True(page.IndexOf("<table class=\"" + first + "\"") < i, first);
        }
    }
}
