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
        private static readonly string[] _users = File.ReadLines(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/ldap/users.ldif"))
            .Where(l => l.StartsWith("name: ")).Select(l => l.Substring(6)).ToArray();

        private static string Get(string url)
        {
            return _http.GetStringAsync(_site + url).Result;
        }

        // the test page with these settings and a cache file of its own
        private static string Part(string query, string xml = null)
        {
            string file = Path.Combine(Path.GetTempPath(), "telvozo-" + Guid.NewGuid().ToString("N") + ".xml");
            if (xml != null) { File.WriteAllText(file, xml); }
            return Get("Settings.aspx?xmllink=" + file + "&" + query);
        }

        // posts the page's form as a browser's callback does
        private static string Callback(string url, string page, string param)
        {
            Dictionary<string, string> form = Regex.Matches(page, "<input type=\"hidden\" name=\"([^\"]+)\" id=\"[^\"]+\" value=\"([^\"]*)\"")
                .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
            form["__CALLBACKID"] = "Directory1"; form["__CALLBACKPARAM"] = param;
            return _http.PostAsync(_site + url, new FormUrlEncodedContent(form)).Result.Content.ReadAsStringAsync().Result;
        }

        private static string Between(string s, string from, string to)
        {
            int i = s.IndexOf(from);
            Assert.True(i >= 0, "no " + from);
            return s.Substring(i, s.IndexOf(to, i) - i);
        }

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
            Assert.Equal(5, _users.Length);
            foreach (string u in _users)
            {
                Assert.Contains(">" + u + "</option>", list);
                Assert.Contains(">" + u + "</a>", tree);
            }
            Assert.Contains("<td>" + _users[0] + "</td>", Between(page, "id=\"alxdinfo\"", "telvozoStatusbar"));
            Assert.Contains("Updated at ", Between(page, "telvozoStatusbar", "</td>"));
        }

        [Fact]
        public void CallbackReturnsAnotherContactsCard()
        {
            string page = Get("");
            string id = Regex.Match(page, "<option value=\"(\\d+)\">" + _users[2] + "<").Groups[1].Value;
            string card = Callback("Default.aspx", page, id);
            Assert.StartsWith("0|<table>", card);
            Assert.Contains("<td>" + _users[2] + "</td>", card);
            Assert.DoesNotContain(_users[0], card);
        }
    }
}
