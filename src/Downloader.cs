/*
 * Fetches stock data over HTTP from the configured server. One call returns the exchange's code
 * list. The other streams one code's CSV into the download folder and keeps a shared static 0–100
 * percentage updated as the bytes arrive.
 */
using System;
using System.IO;
using System.Net;

namespace BUS
{
    public class Downloader
    {
        public static int iProcess;

        public static string[] GetHOSEStock()
        {
            using (WebClient client = new WebClient())
            {
                string list = client.DownloadString(ProgramInfo.StockServer + "HOSE.txt");
                // Splitting on both CR and LF and dropping empty entries accepts either line
                // ending and skips blank lines, so "AAA\r\n\r\nBID" yields AAA and BID.
                return list.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            }
        }

        public static void DownloadStockData(string stockID)
        {
            iProcess = 0;
            // This must be set before DownloadFile() is called, because that method builds the
            // target path from StockID.
            ProgramInfo.StockID = stockID;
            try
            {
                WebRequest request = WebRequest.Create(ProgramInfo.StockServer + stockID + ".csv");
                using (WebResponse response = request.GetResponse())
                using (Stream input = response.GetResponseStream())
                using (FileStream output = File.Create(ProgramInfo.DownloadFile()))
                {
                    long received = 0;
                    byte[] buffer = new byte[4096];
                    int n;
                    while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, n);
                        received += n;
                        // For example, 2048 of 4096 bytes gives 2048*100/4096 = 50. Multiplying
                        // first in a long keeps partial progress from truncating to 0.
                        iProcess = (int)(received * 100 / response.ContentLength);
                    }
                }
            }
            catch (Exception)
            {
                // Any failure is caught here and ends with the percentage at 0, so nothing is
                // thrown to the caller.
                iProcess = 0;
            }
        }
    }
}
