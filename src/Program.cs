/*
 * Scans a list of stock ids for companies whose four tracked income-statement lines did not fall
 * over the three latest periods. Main works out the ROC year and quarter to look for and passes
 * each id from stock_id.txt to Income_statement.WebSearch. WebSearch loads that id's page from a
 * local cache or the web, checks the page's period, parses its numeric table into allvalue and
 * tests four rows. Results are appended to text files named with Program.target_year and
 * Program.quarter. Every part reads these two shared statics, so they must be set before the first
 * WebSearch call.
 */
using MSXML2;
using System;
using System.Text;
using System.IO;
namespace Quarterly_Analysis
{
    public class Program
    {
        /// <summary>
        /// Current year in ROC numbering (Gregorian minus 1911), set by the static constructor
        /// before Main runs.
        /// </summary>
        public static int year;
        public static string quarter;
        private static int month;
        private static int date;
        public static int target_year;
        private static void Main(string[] args)
        {
            DateTime s = DateTime.Now;
            Income_statement statement = new Income_statement();
            // 四冠王篩選器
            Console.WriteLine("You can input an suitable quarter(1Q or 2Q or 3Q or 4Q) or just press the key ENTRY.");
            // Pressing Enter gives an empty string, which matches no quarter and so falls through
            // to the computed one.
            string str = Console.ReadLine();
            try
            {
                // A typed quarter is kept only in the month it belongs to: 1Q in May, 2Q in
                // August, 3Q in November and 4Q in February. Any other input is replaced by
                // Quarter(month).
                if (args != null)
                    if ((str == "1Q" && month == 5) || (str == "2Q" && month == 8) || (str == "3Q" && month == 11) || (str == "4Q" && month == 2))
                        quarter = str;
                    else
                        quarter = Quarter(month);                                                                                                    //若輸入正確, 即跳過quarter這個function
            }
            catch
            {
                Console.WriteLine("Wrong input");
            }
            // Before May, and whenever the target is the fourth quarter, the report looked for is
            // one of the previous year, so the year used in lookups and file names goes back by one.
            if (month <= 4 || quarter == "4Q") Program.target_year = year - 1; else Program.target_year = year;    //以 target_year 取代 year
            // 開啟檔案確認股價清單
            string[] lines = File.ReadAllLines("stock_id.txt");
            // stock_id.txt holds one id per line. The same Income_statement instance is reused, so
            // its id, str and allvalue are overwritten for each line.
            for (int i = 0; i < lines.Length; i++)
            {
                statement.WebSearch(lines[i]);
                Console.WriteLine(lines[i] + " is ok");
            }
            DateTime e = DateTime.Now;
            TimeSpan elapsedSpan = e - s;
            // The timing line is appended to the same result file as the matching ids, after all
            // of them.
            using (StreamWriter writer = new StreamWriter(@"四冠王" + Program.target_year + Program.quarter + ".txt", true))
            {
                writer.WriteLine("Time: " + elapsedSpan.TotalMilliseconds + "ms(毫秒)");
            }
        }
        /// <summary>
        /// Maps the current month and day to the latest quarter whose report is expected to be out.
        /// For example, 3 March gives "3Q" and 20 August gives "2Q". Every month from 1 to 12 hits
        /// a case, so the result is non-empty for any real date.
        /// </summary>
        private static string Quarter(int month)
        {
            string Target_Quarter = "";
            switch (month)
            {
                case 1:
                case 2:
                case 3:
                case 12:
                    Target_Quarter = "3Q";
                    break;
                case 4:
                    Target_Quarter = "4Q";
                    break;
                // In May, August and November the newer quarter counts only from the 18th. On 10
                // May the result is still "4Q".
                case 5:
                    if (date >= 18)
                        Target_Quarter = "1Q";
                    else
                        Target_Quarter = "4Q";
                    break;
                case 6:
                case 7:
                    Target_Quarter = "1Q";
                    break;
                case 8:
                    if (date >= 18)
                        Target_Quarter = "2Q";
                    else
                        Target_Quarter = "1Q";
                    break;
                case 9:
                case 10:
                    Target_Quarter = "2Q";
                    break;
                case 11:
                    if (date >= 18)
                        Target_Quarter = "3Q";
                    else
                        Target_Quarter = "2Q";
                    break;
            }
            return Target_Quarter;
        }
        static Program()
        {
            // These run once, before Main, so month and date are already set when Main and Quarter
            // read them.
            year = DateTime.Now.Year - 1911;
            month = DateTime.Now.Month;
            date = DateTime.Now.Day;
        }
    }
    /// <summary>
    /// Holds one stock's page text and its parsed table. The table has 59 rows, each labelled by
    /// item, and 8 value columns per row.
    /// </summary>
    class Income_statement     //類別Class的設定
    {
        private static int rowNum = 59;
        private static int columnNum = 8;
        /// <summary>
        /// Row 0 holds the column indices 0 to 7. Rows 1 to 58 hold the parsed cell values, in page
        /// order.
        /// </summary>
        public double[,] allvalue;
        public string[] item;
        private string id;
        private string str;
        private int CountNum;
        public Income_statement()
        {
            item = new string[rowNum];
            item[0] = "期別";
            item[1] = "營業收入淨額";
            item[2] = "營業成本";
            item[3] = "營業毛利";
            item[4] = "聯屬公司已";
            item[5] = "已實現銷貨毛利";
            item[6] = "營業費用";
            item[7] = "推銷費用";
            item[8] = "管理費用";
            item[9] = "研究發展";
            item[10] = "營業利益";
            item[11] = "利息收入";
            item[12] = "投資收入";
            item[13] = "處分投資利得";
            item[14] = "處分資產利得";
            item[15] = "金融資產評價利益";
            item[16] = "金融負債評價利益";
            item[17] = "其他評價利益";
            item[18] = "金融商品減損迴轉";
            item[19] = "減損迴轉利益";
            item[20] = "存貨跌價損失回轉";
            item[21] = "兌換盈益";
            item[22] = "其他收入";
            item[23] = "營業外收入合計";
            item[24] = "利息支出";
            item[25] = "負債性特別股股息";
            item[26] = "投資損失";
            item[27] = "處分投資損失";
            item[28] = "處分資產損失";
            item[29] = "金融資產評價損失";
            item[30] = "金融負債評價損失";
            item[31] = "其他評價損失";
            item[32] = "金融商品減損損失";
            item[33] = "減損損失";
            item[34] = "兌換損失";
            item[35] = "存貨評價損失";
            item[36] = "其他損失";
            item[37] = "營業外支出合計";
            item[38] = "稅前淨利";
            item[39] = "所得稅費用";
            item[40] = "經常利益";
            item[41] = "停業部門損益";
            item[42] = "非常項目";
            item[43] = "累計影響數";
            item[44] = "少數股權前稅後淨利";
            item[45] = "取得多數股權前淨利";
            item[46] = "少數股權淨利";
            item[47] = "子公司董監酬勞";
            item[48] = "本期稅後淨利";
            item[49] = "每股盈餘";
            item[50] = "稀釋每股盈餘";
            item[51] = "加權平均股本";
            item[52] = "發放特別股股息";
            item[53] = "員工分紅費用化";
            item[54] = "庫藏股數";
            item[55] = "子公司持有";
            item[56] = "稅前息前淨利";
            item[57] = "稅前息前折舊前淨利";
            item[58] = "常續性稅後淨利";
        }
        /// <summary>
        /// Needs Program.target_year and Program.quarter to be set already, because both the cache
        /// check and the parsing compare against them.
        /// </summary>
        public void WebSearch(string id)
        {
            this.id = id;
            // 目的 : 利用HTML程式，將檔案讀取下來
            try
            {
                // A cached page is reused only while it holds the target period; when the read fails
                // or the page is of an earlier quarter, the page is downloaded and then written to the cache.
                str = File.ReadAllText("income_statement\\" + this.id + ".xml");   //串流 I/O
                // For example, target year 103 and quarter "2Q" require the text "103.2Q"
                // somewhere in the cached page.
                if (!str.Contains(Program.target_year + "." + Program.quarter))
                    throw new IOException("cached page is out of date");
            }
            catch
            {
                ServerXMLHTTP60 MyConn = new ServerXMLHTTP60();    //COM的新功能
                // The third argument false makes send block until the whole response has arrived,
                // so responseBody is complete on the next lines.
                MyConn.open("GET", "http://justdata.yuanta.com.tw/z/zc/zcq/zcq_" + this.id + ".asp.htm", false, null, null);
                MyConn.send("");
                // Decodes with the system's default code page and saves that text as the new
                // cache. The next run then reads it back without a download.
                str = Encoding.Default.GetString(MyConn.responseBody);
                File.WriteAllText("income_statement\\" + this.id + ".xml", str);
            }
            judgeman();
        }
        /// <summary>
        /// Returns true only when the page holds the target period and the table was parsed. Every
        /// false path records the id in the unparsable-id file first.
        /// </summary>
        private bool judgeman()
        {
            const string key1 = "<td class=\"t2\">";
            const string key2 = "</td>";
            int flag;
            // 不在此頁
            if ((flag = str.IndexOf(item[0])) == -1)
            {
                error_id();//error
                return false;
            }
            // 資料為ｘｘｘｘ.ｘ
            int start = str.IndexOf(key1, flag);
            int end = str.IndexOf(key2, start);
            // The period cell holds year.quarter in ROC years, e.g. "103.2Q" splits into "103" and
            // "2Q", which are compared with Program.target_year and Program.quarter.
            string temp = str.Substring((start + key1.Length), (end - start - key1.Length));
            // Splits the period string at '.'. Index 0 is the ROC year and index 1 the quarter
            // label.
            string[] year_quarter = temp.Split('.');
            // Parsing of values starts after the period cell, so the period itself is never read
            // as a number.
            flag = end;
            if (Convert.ToInt32(year_quarter[0]) == Program.target_year)
            {
                if (Program.quarter == year_quarter[1])
                {
                    allvalue = new double[rowNum, columnNum];
                    for (int i = 0; i < columnNum; i++)  //躺著的第一排
                        allvalue[0, i] = i;
                    // Fills row by row, 8 cells per item. Each call advances flag past the cell it
                    // read, and once no cells remain, later cells become 0.
                    for (int i = 1; i < rowNum; i++)
                        for (int j = 0; j < columnNum; j++)
                            allvalue[i, j] = storage_trigger(ref flag);
                    // Counts how many of the four tested rows pass. The counter is reset here
                    // because the instance is shared across ids.
                    this.CountNum = 0;
                    financial_ratio(1);
                    financial_ratio(3);
                    financial_ratio(10);
                    financial_ratio(49);
                    // An id reaches the result file only when all four rows pass.
                    if (CountNum == 4)
                        using (StreamWriter writer = new StreamWriter("四冠王" + Program.target_year + Program.quarter + ".txt", true))
                            writer.WriteLine(this.id);
                }
                else
                {
                    Console.WriteLine("stock: " + id + " is still not updated");
                    error_id();
                    return false;
                }
            }
            else
            {
                Console.WriteLine("stock: " + id + "=> find nothing on year " + Program.target_year);
                error_id();
                return false;
            }
            return true;
        }
        /// <summary>
        /// Passes when column 0 ≥ column 1 ≥ column 2 ≥ 0. Each pass appends the id to a file named
        /// after that row's label. For example, 120, 100, 90 passes, and QoQ = (120−100)/100 =
        /// 20.00%. If column 4 is 80, YoY = 50.00%.
        /// </summary>
        private void financial_ratio(int row)
        {
            if ((this.allvalue[row, 0] >= this.allvalue[row, 1]) && (this.allvalue[row, 1] >= this.allvalue[row, 2]) && (allvalue[row, 2] >= 0))
            {
                using (StreamWriter writer = new StreamWriter(this.item[row] + Program.target_year + Program.quarter + ".txt", true))
                    writer.WriteLine(this.id + " [QoQ is " + string.Format("{0:0.00%}", (this.allvalue[row, 0] - this.allvalue[row, 1]) / this.allvalue[row, 1]) + "] [YoY is " + string.Format("{0:0.00%}", (this.allvalue[row, 0] - this.allvalue[row, 4]) / this.allvalue[row, 4]) + "]");
                CountNum++;
            }
        }
        /// <summary>
        /// Appends the current id to the per-period file of ids that could not be used.
        /// </summary>
        private void error_id()
        {
            using (StreamWriter writer = new StreamWriter("無法解析ID_" + Program.target_year + Program.quarter + ".txt", true))
                writer.WriteLine(this.id);
        }

        /// <summary>
        /// Reads the next numeric cell after flag and moves flag to that cell's closing tag. It
        /// returns 0 when no cell remains or when the text does not parse as a number.
        /// </summary>
        private double storage_trigger(ref int flag)
        {
            const string key0 = "<td class=\"t3n1\">";
            const string key1 = "<td class=\"t3r1\">";
            const string key2 = "</td>";
            // Both cell classes are searched because a value may carry either one. Taking the
            // nearer start keeps the cells in page order.
            int start0 = str.IndexOf(key0, flag);
            int start1 = str.IndexOf(key1, flag);
            if (start0 == -1 && start1 == -1)
                return 0;
            int start;
            if (start1 == -1)
                start = start0;
            else if (start0 == -1)
                start = start1;
            else
                start = (start0 < start1) ? start0 : start1;
            int end = str.IndexOf(key2, start);
            // key0.Length also fits cells that start with key1, since the two tags have the same
            // length.
            string temp = str.Substring((start + key0.Length), (end - start - key0.Length));
            flag = end;
            try
            {
                // Commas are stripped before conversion, so "1,234" becomes 1234.
                return Convert.ToDouble((temp.Replace(",", "")));
            }
            catch
            {
                return 0;
            }
        }
    }
}
