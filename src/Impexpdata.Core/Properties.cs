/*
 * Reads the application settings once, when the class is first used: the SqlServer connection
 * string, the CSV delimiter and comment prefix, and the working directory with a trailing
 * separator.
 */
using System;
using System.Configuration;

namespace Impexpdata.Core
{
    public class Properties
    {
        public static string SqlConnectionString = ConfigurationManager.ConnectionStrings["SqlServer"].ToString();
        public static string AppPath = Environment.CurrentDirectory + System.IO.Path.DirectorySeparatorChar;
        public static string CSVDelimiter = ConfigurationManager.AppSettings["CSVDelimiter"];
        public static string CSVComment = ConfigurationManager.AppSettings["CSVComment"];
    }
}
