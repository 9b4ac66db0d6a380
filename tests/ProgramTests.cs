/*
 * Tests run Program's entry point in a fresh temporary working folder, setting its private month
 * and date through reflection and feeding the typed answer through Console.In. Pages are supplied
 * two ways: written ahead into the income_statement cache, or served by a loopback TCP listener
 * installed as HttpClient's default proxy, which records each requested id. The tests then read
 * the result files that Main writes under names built from item, year and quarter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Quarterly_Analysis;
using Xunit;

namespace Quarterly_Analysis.Tests
{
    // One class: every test changes the working folder, Console.In and Program's statics.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so this holds the folder from before
        /// the switch to work.
        /// </summary>
        private readonly string home = Directory.GetCurrentDirectory();
        private readonly string work = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ProgramTests()
        {
            Directory.CreateDirectory(work);
            // Run writes stock_id.txt and the tests read result files by relative path, so all of
            // them land in work.
            Directory.SetCurrentDirectory(work);
        }

        public void Dispose()
        {
            // Moving back first means work is no longer the current folder when it is deleted.
            Directory.SetCurrentDirectory(home);
            Directory.Delete(work, true);
        }

        // Runs Main as a user does on the given month and day, typing the given answer.
        private static void Run(int month, int date, string typed, params string[] ids)
        {
            File.WriteAllLines("stock_id.txt", ids);
            // These statics outlive a single test, so each Run sets both month and date again.
            typeof(Program).GetField("month", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, month);
            typeof(Program).GetField("date", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, date);
            // The trailing newline gives Main one full line to read, which is an empty line when
            // typed is "".
            Console.SetIn(new StringReader(typed + "\n"));
            typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { new string[0] });
        }

        // A quarterly income statement page as judgeman and storage_trigger read it: items 1 to 49,
        // eight quarters each, newest first; a negative value sits in a t3r1 cell.
        private static string Page(string period, string eps = "1,200")
        {
            // Worked example for item 49 with eps 1,200: QoQ is (1200-1100)/1100 = 9.09% and YoY
            // against the fifth value is (1200-1000)/1000 = 20.00%, as asserted below.
            string[] row = { "1,200", "1,100", "1,000", "900", "1,000", "800", "700", "-50" };
            StringBuilder page = new StringBuilder("<table><tr><td>期別</td><td class=\"t2\">" + period + "</td></tr><tr>");
            for (int i = 1; i <= 49; i++)
                foreach (string value in i == 49 ? new[] { eps }.Concat(row.Skip(1)) : row)
                    page.Append(value.StartsWith("-") ? "<td class=\"t3r1\">" : "<td class=\"t3n1\">").Append(value).Append("</td>");
            return page.Append("</tr></table>").ToString();
        }

        private static void Cache(string id, string page)
        {
            File.WriteAllText("income_statement\\" + id + ".xml", page);
        }

        // Runs Main with HttpClient's default proxy set to a server on this machine that answers each
        // request with pages[id] (or a page without 期別 for any other id); returns the ids requested.
        private static List<string> RunThroughProxy(Dictionary<string, string> pages, params string[] ids)
        {
            TcpListener proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            List<string> requested = new List<string>();
            Task serving = Task.Run(() =>
            {
                try
                {
                    // The loop ends when proxy.Stop makes AcceptTcpClient throw the
                    // SocketException caught below.
                    while (true)
                        using (TcpClient client = proxy.AcceptTcpClient())
                        using (NetworkStream stream = client.GetStream())
                        {
                            StreamReader reader = new StreamReader(stream);
                            // Through a proxy, the request line carries the full URL, so the id is
                            // taken from zcq_<id>.asp.htm; with no match it is "".
                            string id = Regex.Match(reader.ReadLine(), @"zcq_(\w+)\.asp\.htm").Groups[1].Value;
                            // Skips the headers up to the blank line; the request has no body to
                            // read.
                            while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                            requested.Add(id);
                            // An id with no page gets one without 期別, which Main cannot parse.
                            byte[] body = Encoding.UTF8.GetBytes(pages.TryGetValue(id, out string page) ? page : "<html>沒有資料</html>");
                            // Content-Length with Connection: close lets the client read the whole
                            // body and then the connection ends.
                            stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n"));
                            stream.Write(body);
                        }
                }
                catch (SocketException) { }
            });
            IWebProxy before = HttpClient.DefaultProxy;
            // Port 0 let the system pick a free port, read back from LocalEndpoint.
            HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:" + ((IPEndPoint)proxy.LocalEndpoint).Port);
            try
            {
                Run(9, 1, "", ids);
            }
            finally
            {
                // The default proxy is shared by every HttpClient, so it is restored even if Main
                // throws.
                HttpClient.DefaultProxy = before;
                proxy.Stop();
                // Waiting here ensures every Add has finished before requested is returned.
                serving.Wait();
            }
            return requested;
        }

        [Fact]
        public void ScreensPagesIntoResultFiles()
        {
            int year = Program.year;
            // 2317 has eps 1,000, so its QoQ is (1000-1100)/1100, below zero; it is kept out of
            // the crown and EPS files but still appears in the three item files.
            Cache("2317", Page(year + ".2Q", "1,000"));
            Cache("2330", Page(year + ".2Q"));
            Dictionary<string, string> pages = new Dictionary<string, string>
            {
                ["1102"] = Page((year - 1) + ".2Q"),
                ["1103"] = Page(year + ".1Q"),
            };

            List<string> requested = RunThroughProxy(pages, "1101", "1102", "1103", "2317", "2330");

            // 2317 and 2330 already have this quarter cached, so they are never requested; 1102
            // and 1103 get pages of other quarters.
            Assert.Equal(new[] { "1101", "1102", "1103" }, requested);
            string[] crowns = File.ReadAllLines("四冠王" + year + "2Q.txt");
            Assert.Equal("2330", crowns[0]);
            // The crown file holds the ids followed by one line starting with "Time: ".
            Assert.Equal(2, crowns.Length);
            Assert.StartsWith("Time: ", crowns[1]);
            Assert.Equal(new[] { "2330 [QoQ is 9.09%] [YoY is 20.00%]" }, File.ReadAllLines("每股盈餘" + year + "2Q.txt"));
            foreach (string item in new[] { "營業收入淨額", "營業毛利", "營業利益" })
                Assert.Equal(new[] { "2317", "2330" }, File.ReadAllLines(item + year + "2Q.txt").Select(l => l.Split(' ')[0]));
            Assert.Equal(new[] { "1101", "1102", "1103" }, File.ReadAllLines("無法解析ID_" + year + "2Q.txt"));
        }

        // A page that is not cached, or whose cached copy is of an earlier quarter, is downloaded and cached.
        [Fact]
        public void DownloadsAndCachesAPageThatIsNotCachedOrOutOfDate()
        {
            int year = Program.year;
            string page = Page(year + ".2Q");
            // This cached copy is of 1Q, an earlier quarter, so 2330 is fetched again and its
            // cache replaced with the exact served text.
            Cache("2330", Page(year + ".1Q"));
            Dictionary<string, string> pages = new Dictionary<string, string> { ["1101"] = page, ["2330"] = page };

            List<string> requested = RunThroughProxy(pages, "1101", "2330");

            Assert.Equal(new[] { "1101", "2330" }, requested);
            foreach (string id in requested)
                Assert.Equal(page, File.ReadAllText("income_statement\\" + id + ".xml"));
            Assert.Equal(new[] { "1101", "2330" }, File.ReadAllLines("四冠王" + year + "2Q.txt").Take(2));
        }

        /// <summary>
        /// The first, second and fifth rows leave the answer empty; they yield the previous year's
        /// 4Q, this year's 1Q and the previous year's 3Q.
        /// </summary>
        [Theory]
        [InlineData(5, 10, "", "4Q", -1)]
        [InlineData(5, 18, "", "1Q", 0)]
        [InlineData(8, 5, "2Q", "2Q", 0)]
        [InlineData(9, 5, "1Q", "2Q", 0)]
        [InlineData(2, 5, "", "3Q", -1)]
        public void PicksTheQuarterAndItsYear(int month, int date, string typed, string quarter, int yearShift)
        {
            Run(month, date, typed);

            Assert.Equal(quarter, Program.quarter);
            Assert.Equal(Program.year + yearShift, Program.target_year);
        }
    }
}
