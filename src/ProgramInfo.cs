/*
 * Holds state shared across the program: the server base URL, read once from app settings, and
 * file paths built from the current StockID under the application folder.
 */
using System;
using System.Configuration;
using System.IO;

namespace BUS
{
    public class ProgramInfo
    {
        public static string StockID;
        public static string StockServer = ConfigurationManager.AppSettings["StockServer"];

        public static string HOSEStockFile()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "HOSEStock.txt");
        }

        public static string DownloadFile()
        {
            // StockID must be set first. For example, "AAA" gives <base>/Download/AAA.csv.
            return Path.Combine(Folder("Download"), StockID + ".csv");
        }

        public static string RawFile()
        {
            return Path.Combine(Folder("Raw"), StockID + ".csv");
        }

        private static string Folder(string name)
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
            // Creates the folder if it is missing, so callers can write to the returned path
            // straight away.
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
